/*
 * Immutable positional records carry results for the client: file listings, notifications with an
 * unread count, system metrics, presets and scheduled tasks. Their lowercase names let
 * case-sensitive System.Text.Json binding match camelCase keys.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TorviLia.Services;

public record FileListResult(string path, FileEntryDto[] entries);

public record NotificationDto(
    long id, string severity, string @event, string title, string body, string serverId, long time, bool read);
public record NotificationsResult(NotificationDto[] notifications, int unread);

public record SystemMetricsDto(
    double cpuPct, double memUsedMb, double memTotalMb, long uptimeSec, double netRxKbs, double netTxKbs);

public record PresetDto(string? id, string? name, string? gameId);
public record PresetsResult(List<PresetDto>? presets);

public record ScheduleTaskDto(
    string? id, string? kind, string? mode, string? dailyTime,
    int? intervalMinutes, int? weekday, int? dayOfMonth, bool enabled);
