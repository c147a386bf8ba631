// STAND-IN for the maker's web services, which can't be had here: the hub (device sign-in and
// enrolment, announcements, public pricing) and the update server (index.php, latest.php). It runs
// on a loopback port; TorviLia reaches it through the Hub URL setting and TORVILIA_UPDATE_URL.
// Releases are the files TorviLia-<version>.zip (changelog: TorviLia-<version>.txt) in --releases.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

string Arg(string name, string fallback)
{
    var i = Array.IndexOf(args, name);
    return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
}

var port = int.Parse(Arg("--port", "5090"));
var releases = Path.GetFullPath(Arg("--releases", Path.Combine(AppContext.BaseDirectory, "releases")));
var tokens = new ConcurrentDictionary<string, DateTime>();

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();

string Secret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
IResult FromFile(string name) => Results.Text(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, name)), "application/json");

// The browser sign-in: a one-time enroll token, handed to the app's loopback callback.
app.MapGet("/device/authorize", (string callback) =>
{
    var token = Secret();
    tokens[token] = DateTime.UtcNow;
    var wsUrl = $"ws://127.0.0.1:{port}/api/devices/ws";
    return Results.Redirect($"{callback}?enrollToken={token}&wsUrl={Uri.EscapeDataString(wsUrl)}");
});

// A token issued in the last 10 minutes is traded once for a device key.
app.MapPost("/api/devices/enroll", (JsonObject body) =>
{
    var token = body["enrollToken"]?.GetValue<string>() ?? "";
    if (!tokens.TryRemove(token, out var issued) || DateTime.UtcNow - issued > TimeSpan.FromMinutes(10))
        return Results.Json(new { error = "Unknown or expired enroll token." }, statusCode: 400);
    return Results.Json(new { deviceKey = Secret() });
});

app.MapGet("/api/announcements", () => FromFile("announcements.json"));
app.MapGet("/api/public-pricing", () => FromFile("pricing.json"));

(Version version, string path)? Newest() => Directory.Exists(releases)
    ? Directory.GetFiles(releases, "TorviLia-*.zip")
        .Select(p => (ok: Version.TryParse(Path.GetFileNameWithoutExtension(p)["TorviLia-".Length..], out var v), v, p))
        .Where(r => r.ok).Select(r => ((Version, string)?)(r.v!, r.p)).MaxBy(r => r!.Value.Item1)
    : null;

// update_available is left out, so the app compares the versions itself.
app.MapGet("/index.php", (HttpRequest req) =>
{
    if (Newest() is not { } rel) return Results.Json(new { });
    var notes = Path.ChangeExtension(rel.path, ".txt");
    return Results.Json(new
    {
        version = rel.version.ToString(),
        changelog = File.Exists(notes) ? File.ReadAllText(notes) : null,
        download_url = $"{req.Scheme}://{req.Host}/latest.php?product=torvilia&kind=zip&channel=stable",
    });
});
app.MapGet("/latest.php", () => Newest() is { } rel
    ? Results.File(rel.path, "application/zip", Path.GetFileName(rel.path))
    : Results.NotFound());

app.Run();
