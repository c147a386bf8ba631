/*
 * Immutable positional records that hold a health status, a server's settings and runtime state,
 * and install progress.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using TorviLia;

namespace TorviLia.Services
{
    /// <summary>
    /// Only version is optional and defaults to null, so a health value can be built from status
    /// and tier alone.
    /// </summary>
    public record HealthDto(string status, string tier, string? version = null);

    /// <summary>
    /// Trailing parameters have defaults and can be omitted; the @ prefix lets the keyword public
    /// serve as a parameter and property name.
    /// </summary>
    public record ServerDto(
        string id, string gameId, string gameName, string displayName,
        string installDir, bool installed, bool autoRestart, string webhookUrl,
        string state, int pid,
        string? webhookUsername = null, string? webhookAvatar = null,
        string? webhookColor = null, bool externalProcess = false, HookDto[]? hooks = null,
        int[]? cpuAffinity = null, string? priority = null, bool installing = false, string? clusterId = null,
        bool @public = false, string? publicAddress = null, string? publicCountry = null, string? publicTags = null,
        string? publicDesc = null, bool publicShowPassword = false);

    /// <summary>
    /// Unlike the other records, every parameter here is required.
    /// </summary>
    public record InstallStatusDto(bool installing, int percent, string stage, string[] log);
}
