/*
 * Immutable positional records carrying server data: resource samples, player lists, mod lists,
 * per-folder mod files, metrics history and file-listing entries.
 */
namespace TorviLia.Services;

using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using System.Windows;

public record MetricsSample(DateTime time, double cpuPct, double memMb, int players);

public record PlayerInfo(string name, string id, int ping);

public record PlayersResult(bool online, int playerCount, int maxPlayers, List<PlayerInfo> players, string serverName, string source, string note);

/// <summary>
/// The unofficial and note parameters have defaults, so callers may omit them; note then stays
/// null.
/// </summary>
public record ModsResult(bool supported, string provider, List<string> mods, bool unofficial = false, string? note = null);

public record ModFilesResult(bool supported, Dictionary<string, List<string>> folders);

/// <summary>
/// history holds the MetricsSample records defined above.
/// </summary>
public record MetricsResponse(string current, MetricsSample[] history);

public record FileEntryDto(string name, string path, bool isDir, long size, long mtime);
