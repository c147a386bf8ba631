/*
 * Immutable record describing a backup by name, path, size in bytes and creation time.
 */
using System;

namespace TorviLia.Services;

public record BackupDto(string name, string path, long sizeBytes, DateTime created);
