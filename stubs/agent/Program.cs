// STAND-IN for the product's agent (lanrolor-gsm-agent), which is not in this repository.
// It serves the local HTTP/WebSocket API that TorviLia's AgentService calls, from real state kept
// under <--data>/agent, but it downloads no game and runs no game process: installs write the
// game's config files, start/stop only change the state, players are never online, and metrics
// are zeros. It holds the licence side, so it always answers tier "free", whatever the key.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using StandInAgent;

string Arg(string name, string fallback)
{
    var i = Array.IndexOf(args, name);
    return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
}

var port = int.Parse(Arg("--port", "5080"));
var dataDir = Path.GetFullPath(Arg("--data", Path.Combine(AppContext.BaseDirectory, "data")));
var catalog = JsonSerializer.Deserialize<Dictionary<string, Game>>(
    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "games.json")), Store.Json)!;
var store = new Store(Path.Combine(dataDir, "agent"), catalog);

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
app.UseWebSockets();

IResult Error(string message, int status = 400) => Results.Json(new { error = message }, statusCode: status);
IResult? Unknown(string id, out Server server)
{
    server = store.Find(id)!;
    return server == null ? Error("No server " + id, 404) : null;
}

app.MapGet("/api/health", () => new { status = "ok", tier = "free", version = "dev" });
app.MapPost("/api/shutdown", (IHostApplicationLifetime life) => { life.StopApplication(); return Results.Ok(); });
app.MapGet("/api/games", () => catalog.ToDictionary(kv => kv.Key, kv => kv.Value.ToDto()));
app.MapGet("/api/system", () => SystemSampler.Current);

// ---------- servers ----------
app.MapGet("/api/servers", () => store.Servers());
app.MapPost("/api/servers", (CreateBody b) =>
{
    if (!catalog.TryGetValue(b.gameId ?? "", out var game)) return Error("Unknown game " + b.gameId);
    if (string.IsNullOrWhiteSpace(b.installDir)) return Error("Pick an install folder.");
    return Results.Json(store.Add(game, b.displayName, b.installDir, installed: false).ToDto());
});
app.MapPost("/api/servers/import", (CreateBody b) =>
{
    if (!catalog.TryGetValue(b.gameId ?? "", out var game)) return Error("Unknown game " + b.gameId);
    if (string.IsNullOrWhiteSpace(b.installDir) || !Directory.Exists(b.installDir)) return Error("Folder not found: " + b.installDir);
    var warnings = game.expectedFiles.Where(f => !File.Exists(Path.Combine(b.installDir, f)))
        .Select(f => $"{f} not found in the folder").ToList();
    return Results.Json(new { server = store.Add(game, b.displayName, b.installDir, installed: true).ToDto(), warnings });
});
app.MapMethods("/api/servers/{id}", new[] { "PATCH" }, (string id, JsonObject changes) =>
{
    if (Unknown(id, out var s) is { } nf) return nf;
    store.Mutate(() =>
    {
        if (changes["autoRestart"] is JsonValue ar) s.autoRestart = ar.GetValue<bool>();
        if (changes["hooks"] is JsonArray hooks) s.hooks = hooks.Deserialize<Hook[]>(Store.Json);
    });
    return Results.Json(s.ToDto());
});
app.MapPost("/api/servers/{id}/action", (string id, ActionBody b) =>
{
    if (Unknown(id, out var s) is { } nf) return nf;
    if (!s.installed) return Error("The server is not installed yet.");
    switch (b.action)
    {
        case "start": store.Start(s); break;
        case "stop": store.Stop(s); break;
        case "restart": store.Stop(s); store.Start(s); break;
        default: return Error("Unknown action " + b.action);
    }
    return Results.Ok(new { ok = true });
});
app.MapPost("/api/servers/{id}/install", (string id, InstallBody b) =>
{
    if (Unknown(id, out var s) is { } nf) return nf;
    return store.BeginInstall(s, b.serverType, b.version) ? Results.Ok(new { ok = true }) : Error("An install is already running.", 409);
});
app.MapGet("/api/servers/{id}/install", (string id) => Unknown(id, out var s) ?? Results.Json(s.Install));
app.Map("/api/servers/{id}/console", async (string id, HttpContext ctx) =>
{
    if (Unknown(id, out var s) is { } nf) return nf;
    if (!ctx.WebSockets.IsWebSocketRequest) return Error("WebSocket only.");
    using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
    await store.Console(s.id).Serve(ws, () => s.state);
    return Results.Empty;
});

// ---------- players, actions, metrics ----------
app.MapGet("/api/servers/{id}/players", (string id) => Unknown(id, out var s) ?? Results.Json(new
{
    online = s.state == "running", playerCount = 0, maxPlayers = 0, players = Array.Empty<object>(),
    serverName = s.displayName, source = "none", note = "",
}));
app.MapPost("/api/servers/{id}/server-action", (string id, ServerActionBody b) =>
{
    if (Unknown(id, out var s) is { } nf) return nf;
    if (b.action is not ("announce" or "save")) return Results.Json(new { ok = false, error = "Unknown action " + b.action });
    if (s.state != "running") return Results.Json(new { ok = false, error = "The server is not running." });
    store.Console(s.id).Log(b.action == "announce" ? "[broadcast] " + b.arg : "World saved.");
    return Results.Json(new { ok = true, error = (string?)null });
});
app.MapPost("/api/servers/{id}/player-action", (string id, PlayerActionBody b) =>
    Unknown(id, out _) ?? Results.Json(b.action is "kick" or "ban"
        ? new { ok = false, error = $"{b.player} is not online." }
        : new { ok = false, error = "Unknown action " + b.action }));
app.MapGet("/api/servers/{id}/metrics", (string id) =>
    Unknown(id, out var s) ?? Results.Json(new { current = s.state, history = store.History(s.id) }));

// ---------- mods ----------
app.MapGet("/api/servers/{id}/mods", (string id) =>
{
    if (Unknown(id, out var s) is { } nf) return nf;
    var provider = catalog[s.gameId].modProvider;
    return Results.Json(new { supported = provider != null, provider = provider ?? "", mods = provider != null ? s.mods : new List<string>() });
});
app.MapPut("/api/servers/{id}/mods", (string id, ModsBody b) =>
{
    if (Unknown(id, out var s) is { } nf) return nf;
    if (catalog[s.gameId].modProvider == null) return Error("This game has no mod ids.");
    store.Mutate(() => s.mods = b.mods ?? new List<string>());
    return Results.Ok(new { ok = true });
});
app.MapPost("/api/servers/{id}/mods/download", (string id) =>
{
    if (Unknown(id, out var s) is { } nf) return nf;
    if (catalog[s.gameId].modProvider != "steam-workshop") return Error("This game has no Workshop mods.");
    store.Console(s.id).Log($"Workshop download of {s.mods.Count} mod(s): {string.Join(", ", s.mods)} (stand-in agent: nothing is downloaded)");
    return Results.Ok(new { ok = true });
});
app.MapGet("/api/servers/{id}/mod-files", (string id) =>
{
    if (Unknown(id, out var s) is { } nf) return nf;
    var folders = catalog[s.gameId].modFolders.ToDictionary(f => f, f =>
    {
        var dir = Path.Combine(s.installDir, f);
        return Directory.Exists(dir) ? Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n).ToList() : new List<string?>();
    });
    return Results.Json(new { supported = folders.Count > 0, folders });
});
app.MapMethods("/api/servers/{id}/mod-files/{folder}/{name}", new[] { "PUT", "DELETE" }, async (string id, string folder, string name, HttpContext ctx) =>
{
    if (Unknown(id, out var s) is { } nf) return nf;
    folder = Uri.UnescapeDataString(folder); // AgentService sends "BepInEx/plugins" as one escaped segment
    if (!catalog[s.gameId].modFolders.Contains(folder)) return Error("Not a mod folder: " + folder);
    if (name != Path.GetFileName(name) || name is "" or "." or "..") return Error("Not a file name: " + name);
    var path = Path.Combine(s.installDir, folder, name);
    if (ctx.Request.Method == "DELETE")
    {
        if (!File.Exists(path)) return Error("No such file: " + name, 404);
        File.Delete(path);
        return Results.Ok(new { ok = true });
    }
    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
    await using (var fs = File.Create(path)) await ctx.Request.Body.CopyToAsync(fs);
    return Results.Ok(new { ok = true });
});

// ---------- backups ----------
app.MapGet("/api/servers/{id}/backups", (string id) => Unknown(id, out var s) ?? Results.Json(store.Backups(s)));
app.MapPost("/api/servers/{id}/backups", (string id, BackupBody? b) =>
{
    if (Unknown(id, out var s) is { } nf) return nf;
    if (!Directory.Exists(s.installDir)) return Error("The server folder doesn't exist yet.");
    return Results.Json(store.CreateBackup(s, b?.label));
});
app.MapPost("/api/servers/{id}/backups/prune", (string id, PruneBody b) =>
{
    if (Unknown(id, out var s) is { } nf) return nf;
    if (b.keep < 1) return Error("Keep at least one backup.");
    foreach (var old in store.Backups(s).Skip(b.keep)) File.Delete(old.path);
    return Results.Ok(new { ok = true });
});
app.MapPost("/api/servers/{id}/backups/{name}/restore", (string id, string name) =>
{
    if (Unknown(id, out var s) is { } nf) return nf;
    var b = store.Backups(s).FirstOrDefault(x => x.name == name);
    if (b == null) return Error("No backup " + name, 404);
    Directory.CreateDirectory(s.installDir);
    ZipFile.ExtractToDirectory(b.path, s.installDir, overwriteFiles: true);
    store.Notify("success", "restored", "Backup restored", $"{s.displayName} was restored from {name}.", s.id);
    return Results.Ok(new { ok = true });
});
app.MapDelete("/api/servers/{id}/backups/{name}", (string id, string name) =>
{
    if (Unknown(id, out var s) is { } nf) return nf;
    var b = store.Backups(s).FirstOrDefault(x => x.name == name);
    if (b == null) return Error("No backup " + name, 404);
    File.Delete(b.path);
    return Results.Ok(new { ok = true });
});

// ---------- files (inside the server's folder only) ----------
app.MapGet("/api/servers/{id}/files", (string id, string? path) =>
{
    if (Unknown(id, out var s) is { } nf) return nf;
    if (Files.Resolve(s, path) is not { } dir) return Error("The path leaves the server folder.", 403);
    if (File.Exists(dir)) return Error("Not a folder: " + path);
    var entries = !Directory.Exists(dir) ? new List<object>() : new DirectoryInfo(dir).EnumerateFileSystemInfos()
        .OrderBy(e => e is FileInfo).ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
        .Select(e => (object)new
        {
            name = e.Name, path = Files.Relative(s, e.FullName), isDir = e is DirectoryInfo,
            size = e is FileInfo f ? f.Length : 0, mtime = new DateTimeOffset(e.LastWriteTimeUtc).ToUnixTimeSeconds(),
        }).ToList();
    return Results.Json(new { path = path ?? "", entries });
});
app.MapMethods("/api/servers/{id}/file", new[] { "GET", "PUT", "DELETE" }, async (string id, string? path, HttpContext ctx) =>
{
    if (Unknown(id, out var s) is { } nf) return nf;
    if (Files.Resolve(s, path) is not { } full || full == Path.GetFullPath(s.installDir)) return Error("The path leaves the server folder.", 403);
    switch (ctx.Request.Method)
    {
        case "GET":
            return File.Exists(full) ? Results.Text(await File.ReadAllTextAsync(full), "text/plain") : Error("No such file: " + path, 404);
        case "PUT":
            using (var reader = new StreamReader(ctx.Request.Body, Encoding.UTF8))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(full)!);
                await File.WriteAllTextAsync(full, await reader.ReadToEndAsync());
            }
            return Results.Ok(new { ok = true });
        default:
            if (Directory.Exists(full)) Directory.Delete(full, recursive: true);
            else if (File.Exists(full)) File.Delete(full);
            else return Error("No such file: " + path, 404);
            return Results.Ok(new { ok = true });
    }
});
app.MapPost("/api/servers/{id}/mkdir", (string id, string? path) =>
{
    if (Unknown(id, out var s) is { } nf) return nf;
    if (Files.Resolve(s, path) is not { } full) return Error("The path leaves the server folder.", 403);
    Directory.CreateDirectory(full);
    return Results.Ok(new { ok = true });
});

// ---------- config (key=value files in the server's folder) ----------
app.MapGet("/api/servers/{id}/config", (string id) =>
{
    if (Unknown(id, out var s) is { } nf) return nf;
    return Results.Json(catalog[s.gameId].configFiles.Select(c => new
    {
        c.label, c.path, c.fields, c.groupHelp,
        values = ConfigFile.Read(Path.Combine(s.installDir, c.path)),
    }));
});
app.MapPut("/api/servers/{id}/config", (string id, ConfigBody b) =>
{
    if (Unknown(id, out var s) is { } nf) return nf;
    if (catalog[s.gameId].configFiles.All(c => c.path != b.path)) return Error("Not a config file of this game: " + b.path);
    ConfigFile.Write(Path.Combine(s.installDir, b.path!), b.values ?? new());
    return Results.Ok(new { ok = true });
});

// ---------- schedule ----------
app.MapGet("/api/servers/{id}/schedule", (string id) => Unknown(id, out var s) ?? Results.Json(s.schedule));
app.MapPost("/api/servers/{id}/schedule", (string id, JsonObject task) =>
{
    if (Unknown(id, out var s) is { } nf) return nf;
    if (task["id"]?.GetValue<string>() is not { Length: > 0 } taskId) return Error("A task needs an id.");
    if (task["kind"]?.GetValue<string>() is not ("restart" or "update" or "backup")) return Error("Unknown task kind.");
    store.Mutate(() => { s.schedule.RemoveAll(t => t["id"]?.GetValue<string>() == taskId); s.schedule.Add(task); });
    return Results.Ok(new { ok = true });
});
app.MapDelete("/api/servers/{id}/schedule/{taskId}", (string id, string taskId) =>
{
    if (Unknown(id, out var s) is { } nf) return nf;
    var removed = 0;
    store.Mutate(() => removed = s.schedule.RemoveAll(t => t["id"]?.GetValue<string>() == taskId));
    return removed > 0 ? Results.Ok(new { ok = true }) : Error("No task " + taskId, 404);
});

// ---------- notifications, Steam ----------
app.MapGet("/api/notifications", () => store.Notifications());
app.MapPost("/api/notifications/read", () => { store.Mutate(() => store.State.notifications.ForEach(n => n.read = true)); return Results.Ok(); });
app.MapDelete("/api/notifications", () => { store.Mutate(() => store.State.notifications.Clear()); return Results.Ok(); });
app.MapGet("/api/steam", () => new
{
    username = store.State.steamUser, hasPassword = store.State.steamPassword != "", anonymous = store.State.steamUser == "",
});
app.MapPut("/api/steam", (SteamBody b) =>
{
    store.Mutate(() =>
    {
        // An empty username means the anonymous account; a blank password keeps the stored one.
        if (string.IsNullOrWhiteSpace(b.username)) { store.State.steamUser = ""; store.State.steamPassword = ""; }
        else
        {
            store.State.steamUser = b.username.Trim();
            if (!string.IsNullOrEmpty(b.password)) store.State.steamPassword = b.password;
        }
    });
    return Results.Ok(new { ok = true });
});

using var sampler = new Timer(_ => { SystemSampler.Sample(); store.SampleMetrics(); }, null, 0, 3000);
_ = Task.Run(() => HubLink.EnrollAsync(dataDir));
app.Run();

namespace StandInAgent
{
    record CreateBody(string? gameId, string? displayName, string? installDir);
    record ActionBody(string? action);
    record InstallBody(string? serverType, string? version);
    record ServerActionBody(string? action, string? arg);
    record PlayerActionBody(string? action, string? player, string? reason);
    record ModsBody(List<string>? mods);
    record BackupBody(string? label);
    record PruneBody(int keep);
    record ConfigBody(string? path, Dictionary<string, string>? values);
    record SteamBody(string? username, string? password);

    record Port(string name, int @default, string protocol);
    record ConfigFileDef(string label, string path, JsonArray fields, Dictionary<string, string>? groupHelp);
    record Game(string id, string name, string description, string category, JsonObject? recommendedSpecs,
        JsonObject? install, Port[]? ports, string[] expectedFiles, string? modProvider, string[] modFolders,
        ConfigFileDef[] configFiles)
    {
        public object ToDto() => new { id, name, description, category, recommendedSpecs, install, ports };
    }

    record Hook(string id, string label, string url, string[] events, string username, string avatar, bool enabled);
    record Backup(string name, string path, long sizeBytes, DateTime created);
    record MetricsSample(DateTime time, double cpuPct, double memMb, int players);
    record InstallStatus(bool installing, int percent, string stage, string[] log);

    class Server
    {
        public string id { get; set; } = "";
        public string gameId { get; set; } = "";
        public string gameName { get; set; } = "";
        public string displayName { get; set; } = "";
        public string installDir { get; set; } = "";
        public bool installed { get; set; }
        public bool autoRestart { get; set; }
        public Hook[]? hooks { get; set; }
        public List<string> mods { get; set; } = new();
        public List<JsonObject> schedule { get; set; } = new();
        // Not persisted: no game process outlives the agent.
        [System.Text.Json.Serialization.JsonIgnore] public string state { get; set; } = "stopped";
        [System.Text.Json.Serialization.JsonIgnore] public InstallStatus Install { get; set; } = new(false, 0, "idle", Array.Empty<string>());

        public object ToDto() => new
        {
            id, gameId, gameName, displayName, installDir, installed, autoRestart, webhookUrl = "", state, pid = 0,
            hooks, installing = Install.installing,
        };
    }

    class Notification
    {
        public long id { get; set; }
        public string severity { get; set; } = "info";
        public string @event { get; set; } = "";
        public string title { get; set; } = "";
        public string body { get; set; } = "";
        public string serverId { get; set; } = "";
        public long time { get; set; }
        public bool read { get; set; }
    }

    class State
    {
        public List<Server> servers { get; set; } = new();
        public List<Notification> notifications { get; set; } = new();
        public long nextNotificationId { get; set; } = 1;
        public string steamUser { get; set; } = "";
        public string steamPassword { get; set; } = "";
    }

    /// <summary>All agent state, persisted to state.json after every change.</summary>
    class Store
    {
        public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { PropertyNamingPolicy = null, WriteIndented = true };
        private readonly object _gate = new();
        private readonly string _dir;
        private readonly Dictionary<string, Game> _catalog;
        private readonly ConcurrentDictionary<string, ConsoleHub> _consoles = new();
        private readonly ConcurrentDictionary<string, List<MetricsSample>> _history = new();
        public State State { get; }

        public Store(string dir, Dictionary<string, Game> catalog)
        {
            _dir = dir;
            _catalog = catalog;
            Directory.CreateDirectory(dir);
            var file = Path.Combine(dir, "state.json");
            State = File.Exists(file) ? JsonSerializer.Deserialize<State>(File.ReadAllText(file), Json) ?? new() : new();
        }

        public void Mutate(Action change)
        {
            lock (_gate)
            {
                change();
                File.WriteAllText(Path.Combine(_dir, "state.json"), JsonSerializer.Serialize(State, Json));
            }
        }

        public Server? Find(string id) { lock (_gate) return State.servers.FirstOrDefault(s => s.id == id); }
        public List<object> Servers() { lock (_gate) return State.servers.Select(s => s.ToDto()).ToList(); }
        public ConsoleHub Console(string id) => _consoles.GetOrAdd(id, _ => new ConsoleHub());

        public Server Add(Game game, string? name, string installDir, bool installed)
        {
            var s = new Server
            {
                id = game.id + "-" + Guid.NewGuid().ToString("n")[..8], gameId = game.id, gameName = game.name,
                displayName = string.IsNullOrWhiteSpace(name) ? game.name : name.Trim(),
                installDir = Path.GetFullPath(installDir), installed = installed,
            };
            Mutate(() => State.servers.Add(s));
            return s;
        }

        public void Notify(string severity, string evt, string title, string body, string serverId) => Mutate(() =>
            State.notifications.Insert(0, new Notification
            {
                id = State.nextNotificationId++, severity = severity, @event = evt, title = title, body = body,
                serverId = serverId, time = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            }));

        public object Notifications()
        {
            lock (_gate) return new { notifications = State.notifications.ToList(), unread = State.notifications.Count(n => !n.read) };
        }

        private void SetState(Server s, string state, string line)
        {
            s.state = state;
            Console(s.id).State(state);
            Console(s.id).Log(line);
        }

        public void Start(Server s)
        {
            if (s.state == "running") return;
            SetState(s, "starting", $"Starting {s.displayName} (stand-in agent: no game process is run)");
            SetState(s, "running", $"{s.displayName} is running.");
            SampleMetrics();
            Notify("success", "started", "Server started", s.displayName + " is running.", s.id);
        }

        public void Stop(Server s)
        {
            if (s.state != "running") return;
            SetState(s, "stopping", $"Stopping {s.displayName}");
            SetState(s, "stopped", $"{s.displayName} stopped.");
            Notify("info", "stopped", "Server stopped", s.displayName + " was stopped.", s.id);
        }

        /// <summary>Creates the folder and writes missing config files with their defaults.</summary>
        public bool BeginInstall(Server s, string? serverType, string? version)
        {
            lock (_gate)
            {
                if (s.Install.installing) return false;
                s.Install = new InstallStatus(true, 0, "preparing", Array.Empty<string>());
            }
            _ = Task.Run(async () =>
            {
                var log = new List<string>();
                void Step(string stage, int percent, string line)
                {
                    log.Add(line);
                    lock (_gate) s.Install = new InstallStatus(stage is not ("done" or "failed"), percent, stage, log.ToArray());
                    Console(s.id).Log(line);
                }
                try
                {
                    Stop(s);
                    var game = _catalog[s.gameId];
                    Step("preparing", 5, "Preparing " + s.installDir);
                    Directory.CreateDirectory(s.installDir);
                    await Task.Delay(150);
                    Step("downloading", 40, game.install?["method"]?.GetValue<string>() == "minecraft"
                        ? $"Fetching the {serverType ?? "vanilla"} {version ?? "latest"} server (stand-in agent: nothing is downloaded)"
                        : $"SteamCMD update of {game.name} (stand-in agent: nothing is downloaded)");
                    await Task.Delay(150);
                    foreach (var c in game.configFiles)
                    {
                        var path = Path.Combine(s.installDir, c.path);
                        if (File.Exists(path)) continue;
                        ConfigFile.Write(path, c.fields.Select(f => f!.AsObject())
                            .ToDictionary(f => f["key"]!.GetValue<string>(), f => ConfigFile.Text(f["default"])));
                        Step("configuring", 80, "Wrote " + c.path);
                    }
                    Mutate(() => s.installed = true);
                    Notify("success", "installed", "Install finished", s.displayName + " is installed.", s.id);
                    Step("done", 100, "Install finished.");
                }
                catch (Exception ex)
                {
                    Notify("error", "installed", "Install failed", ex.Message, s.id);
                    Step("failed", 100, ex.Message);
                }
            });
            return true;
        }

        private string BackupDir(Server s) => Path.Combine(_dir, "backups", s.id);

        public List<Backup> Backups(Server s)
        {
            var dir = BackupDir(s);
            if (!Directory.Exists(dir)) return new();
            return new DirectoryInfo(dir).GetFiles("*.zip").OrderByDescending(f => f.LastWriteTimeUtc).ThenByDescending(f => f.Name)
                .Select(f => new Backup(f.Name, f.FullName, f.Length, f.LastWriteTime)).ToList();
        }

        public Backup CreateBackup(Server s, string? label)
        {
            var dir = BackupDir(s);
            Directory.CreateDirectory(dir);
            var stem = $"{(string.IsNullOrWhiteSpace(label) ? "backup" : label)}-{DateTime.Now:yyyyMMdd-HHmmss}";
            var path = Path.Combine(dir, stem + ".zip");
            for (int i = 2; File.Exists(path); i++) path = Path.Combine(dir, $"{stem}-{i}.zip");
            ZipFile.CreateFromDirectory(s.installDir, path);
            Notify("success", "backup", "Backup created", $"{s.displayName}: {Path.GetFileName(path)}", s.id);
            var f = new FileInfo(path);
            return new Backup(f.Name, f.FullName, f.Length, f.LastWriteTime);
        }

        /// <summary>A sample for each running server; there is no game process to measure.</summary>
        public void SampleMetrics()
        {
            List<Server> running;
            lock (_gate) running = State.servers.Where(x => x.state == "running").ToList();
            foreach (var s in running)
            {
                var h = _history.GetOrAdd(s.id, _ => new());
                lock (h) { h.Add(new MetricsSample(DateTime.UtcNow, 0, 0, 0)); if (h.Count > 240) h.RemoveAt(0); }
            }
        }

        public MetricsSample[] History(string id)
        {
            if (!_history.TryGetValue(id, out var h)) return Array.Empty<MetricsSample>();
            lock (h) return h.ToArray();
        }
    }

    /// <summary>The console WebSocket of one server: every subscriber gets each event, in order.</summary>
    class ConsoleHub
    {
        private readonly List<WebSocket> _subs = new();
        private readonly List<string> _backlog = new();

        public void Log(string line) => Send(new { type = "log", line }, keep: true);
        public void State(string state) => Send(new { type = "state", state }, keep: false);

        /// <summary>Log lines are kept for later subscribers; states are not (they get the current one).</summary>
        private void Send(object evt, bool keep)
        {
            var json = JsonSerializer.Serialize(evt);
            lock (this)
            {
                if (keep) { _backlog.Add(json); if (_backlog.Count > 200) _backlog.RemoveAt(0); }
                foreach (var ws in _subs.ToList()) Write(ws, json);
            }
        }

        private static void Write(WebSocket ws, string json)
        {
            try { ws.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult(); }
            catch { }
        }

        /// <summary>A new subscriber first gets the recent log lines and the current state.</summary>
        public async Task Serve(WebSocket ws, Func<string> state)
        {
            lock (this)
            {
                foreach (var json in _backlog) Write(ws, json);
                Write(ws, JsonSerializer.Serialize(new { type = "state", state = state() }));
                _subs.Add(ws);
            }
            var buf = new byte[1024];
            try { while (ws.State == WebSocketState.Open && (await ws.ReceiveAsync(buf, CancellationToken.None)).MessageType != WebSocketMessageType.Close) { } }
            catch { }
            lock (this) _subs.Remove(ws);
        }
    }

    static class Files
    {
        /// <summary>The full path of a relative path inside the server's folder, or null when it leaves it.</summary>
        public static string? Resolve(Server s, string? rel)
        {
            var root = Path.GetFullPath(s.installDir);
            var full = Path.GetFullPath(Path.Combine(root, (rel ?? "").TrimStart('/', '\\')));
            return full == root || full.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar) ? full : null;
        }

        public static string Relative(Server s, string full) =>
            Path.GetRelativePath(Path.GetFullPath(s.installDir), full).Replace('\\', '/');
    }

    static class ConfigFile
    {
        public static string Text(JsonNode? value) => value switch
        {
            null => "",
            JsonValue v when v.TryGetValue<string>(out var str) => str,
            _ => value.ToJsonString(),
        };

        public static Dictionary<string, string> Read(string path)
        {
            var values = new Dictionary<string, string>();
            if (!File.Exists(path)) return values;
            foreach (var line in File.ReadAllLines(path))
            {
                var i = line.IndexOf('=');
                if (i > 0 && !line.TrimStart().StartsWith('#')) values[line[..i].Trim()] = line[(i + 1)..].Trim();
            }
            return values;
        }

        /// <summary>Sets each key in place, keeping other lines, and appends keys the file lacks.</summary>
        public static void Write(string path, Dictionary<string, string> values)
        {
            var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
            var left = new Dictionary<string, string>(values);
            for (int n = 0; n < lines.Count; n++)
            {
                var i = lines[n].IndexOf('=');
                if (i <= 0 || lines[n].TrimStart().StartsWith('#')) continue;
                var key = lines[n][..i].Trim();
                if (left.Remove(key, out var v)) lines[n] = $"{key}={v}";
            }
            lines.AddRange(left.Select(kv => $"{kv.Key}={kv.Value}"));
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllLines(path, lines);
        }
    }

    /// <summary>Figures of this machine that .NET gives on every platform, refreshed every few seconds.</summary>
    static class SystemSampler
    {
        private static TimeSpan _cpu;
        private static long _rx, _tx, _at;
        public static object Current { get; private set; } = new { cpuPct = 0.0, memUsedMb = 0.0, memTotalMb = 0.0, uptimeSec = 0L, netRxKbs = 0.0, netTxKbs = 0.0 };

        public static void Sample()
        {
            var now = Environment.TickCount64;
            var cpu = System.Diagnostics.Process.GetCurrentProcess().TotalProcessorTime;
            long rx = 0, tx = 0;
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    var st = nic.GetIPStatistics();
                    rx += st.BytesReceived; tx += st.BytesSent;
                }
            }
            catch { }
            var secs = _at == 0 ? 0 : (now - _at) / 1000.0;
            // The machine's memory load is read off the last collection, so one is made first.
            GC.Collect(0);
            var mem = GC.GetGCMemoryInfo();
            Current = new
            {
                // CPU is the agent's own share: .NET has no machine-wide CPU figure on every platform.
                cpuPct = secs > 0 ? (cpu - _cpu).TotalSeconds / secs / Environment.ProcessorCount * 100 : 0,
                memUsedMb = mem.MemoryLoadBytes / 1048576.0,
                memTotalMb = mem.TotalAvailableMemoryBytes / 1048576.0,
                uptimeSec = now / 1000,
                netRxKbs = secs > 0 ? (rx - _rx) / 1024.0 / secs : 0,
                netTxKbs = secs > 0 ? (tx - _tx) / 1024.0 / secs : 0,
            };
            (_cpu, _rx, _tx, _at) = (cpu, rx, tx, now);
        }
    }

    /// <summary>
    /// Reads the settings TorviLia saves (app.json under ApplicationData); when the hub is on and an
    /// enroll token is set, trades the token at the hub for a device key and writes device.key.
    /// </summary>
    static class HubLink
    {
        public static async Task EnrollAsync(string dataDir)
        {
            try
            {
                var cfgPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorviLia", "app.json");
                if (!File.Exists(cfgPath)) return;
                var cfg = JsonNode.Parse(File.ReadAllText(cfgPath))!;
                var hub = cfg["HubUrl"]?.GetValue<string>() ?? "";
                var token = cfg["EnrollToken"]?.GetValue<string>() ?? "";
                if (cfg["HubEnabled"]?.GetValue<bool>() != true || token == "" || hub == "") return;
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                var resp = await http.PostAsJsonAsync(hub.TrimEnd('/') + "/api/devices/enroll", new { enrollToken = token });
                var body = await resp.Content.ReadFromJsonAsync<JsonObject>();
                if (!resp.IsSuccessStatusCode || body?["deviceKey"]?.GetValue<string>() is not { Length: > 0 } key)
                {
                    Console.Error.WriteLine("hub enroll refused: " + (body?["error"]?.GetValue<string>() ?? resp.StatusCode.ToString()));
                    return;
                }
                await File.WriteAllTextAsync(Path.Combine(dataDir, "device.key"), key);
                Console.WriteLine("device linked to " + hub);
            }
            catch (Exception ex) { Console.Error.WriteLine("hub enroll failed: " + ex.Message); }
        }
    }
}
