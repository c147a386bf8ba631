/*
 * Pairs a labelled config file's field descriptors with a string-to-string values map; groupHelp
 * is optional and defaults to null.
 */
using System.Collections.Generic;

namespace TorviLia.Services;

public record ConfigFileDto(
    string label,
    string path,
    FieldDto[] fields,
    Dictionary<string, string> values,
    Dictionary<string, string>? groupHelp = null);
