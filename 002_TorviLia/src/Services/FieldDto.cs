/*
 * Describes one editable field; @default is a nullable JsonElement, so it can hold any JSON value
 * or be absent, and min, max and step may each be null.
 */
using System.Text.Json;

namespace TorviLia.Services;

public record FieldDto(
    string key,
    string label,
    string help,
    string widget,
    JsonElement? @default,
    double? min,
    double? max,
    double? step,
    FieldOptionDto[] options,
    string group,
    bool advanced);
