/*
 * Immutable records describing webhook, launch-argument, Steam and game data in JSON, with
 * lowercase parameter names that become the property names.
 */
using System.Text.Json;
using System.Net.Http.Json;

namespace TorviLia.Services;

public record HookDto(string id, string label, string url, string[] events, string username, string avatar, bool enabled);
public record LaunchFlagDto(string flag, string label, string help);
public record LaunchArgsDto(string[] args, string command, LaunchFlagDto[] flags, string[] extraArgs);
public record SteamSettingsDto(string username, bool hasPassword, bool anonymous);
/// <summary>
/// The trailing parameters default to null, so a game entry without icon, specs, install info or
/// ports still constructs.
/// </summary>
public record GameDto(string id, string name, string description, string category,
    string? icon = null, RecommendedSpecsDto? recommendedSpecs = null,
    InstallInfoDto? install = null, PortDto[]? ports = null);
/// <summary>
/// The @ prefix lets this property be named default, a C# keyword.
/// </summary>
public record PortDto(string name, int @default, string protocol);
public record InstallInfoDto(string? method = null, string? serverType = null, string? version = null);
