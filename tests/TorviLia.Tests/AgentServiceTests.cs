using TorviLia.Services;
using Xunit;

namespace TorviLia.Tests;

/// <summary>Each job of the app, through AgentService against the stand-in agent.</summary>
[Collection("agent")]
public class AgentServiceTests(AgentFixture fx)
{
    private static AgentService Agent => AgentService.Current;

    [Fact]
    public async Task Servers_are_created_listed_started_and_stopped()
    {
        var s = await fx.NewServer("minecraft");
        Assert.Equal("stopped", s.state);
        Assert.True(await Agent.ActionAsync(s.id, "start"));
        Assert.Equal("running", (await Agent.GetServersAsync())!.Single(x => x.id == s.id).state);
        Assert.True(await Agent.ActionAsync(s.id, "stop"));
        Assert.Equal("stopped", (await Agent.GetServersAsync())!.Single(x => x.id == s.id).state);
    }

    [Fact]
    public async Task A_server_not_installed_cannot_start_and_an_unknown_game_is_refused()
    {
        var s = await fx.NewServer("valheim", install: false);
        Assert.False(s.installed);
        Assert.False(await Agent.ActionAsync(s.id, "start"));
        var ex = await Assert.ThrowsAnyAsync<Exception>(() => Agent.CreateServerAsync("no-such-game", "x", fx.DataDir));
        Assert.Contains("no-such-game", ex.Message);
    }

    [Fact]
    public async Task Games_come_from_the_catalog()
    {
        var games = (await Agent.GetGamesAsync())!;
        Assert.Equal("minecraft", games["minecraft"].install?.method);
        Assert.Equal(25565, games["minecraft"].ports![0].@default);
        Assert.True(games["valheim"].recommendedSpecs!.recRamGb > 0);
    }

    [Fact]
    public async Task Import_warns_of_missing_game_files_and_refuses_a_missing_folder()
    {
        var dir = Directory.CreateDirectory(Path.Combine(fx.DataDir, "existing-mc")).FullName;
        File.WriteAllText(Path.Combine(dir, "server.properties"), "motd=hi");
        var (server, warnings) = await Agent.ImportServerAsync("minecraft", "Imported", dir);
        Assert.True(server!.installed);
        Assert.Contains(warnings, w => w.Contains("server.jar"));
        Assert.DoesNotContain(warnings, w => w.Contains("server.properties"));
        await Assert.ThrowsAnyAsync<Exception>(() => Agent.ImportServerAsync("minecraft", "x", Path.Combine(dir, "nope")));
    }

    [Fact]
    public async Task Install_reports_progress_and_leaves_the_server_installed()
    {
        var s = await fx.NewServer("minecraft", install: false);
        var progress = new List<ProgressDto>();
        await Agent.InstallAsync(s.id, progress.Add, CancellationToken.None, "paper", "1.21.4");
        Assert.Contains(progress, p => p.line.Contains("paper 1.21.4"));
        Assert.Equal(100, progress[^1].percent);
        Assert.True((await Agent.GetServersAsync())!.Single(x => x.id == s.id).installed);
        Assert.True(File.Exists(Path.Combine(s.installDir, "server.properties")));

        // A folder that can't be made fails the install, with its last line, the reason alone, as the
        // error: the view puts "Install failed:" before it.
        var blocker = Path.Combine(fx.DataDir, "a-file");
        File.WriteAllText(blocker, "");
        var bad = (await Agent.CreateServerAsync("valheim", "Bad", Path.Combine(blocker, "server")))!;
        var ex = await Assert.ThrowsAnyAsync<Exception>(() => Agent.InstallAsync(bad.id, _ => { }, CancellationToken.None));
        Assert.DoesNotContain("Install failed", ex.Message);
        Assert.False((await Agent.GetServersAsync())!.Single(x => x.id == bad.id).installed);
    }

    [Fact]
    public async Task Files_are_written_read_listed_made_and_deleted_inside_the_server_only()
    {
        var s = await fx.NewServer("valheim");
        await Agent.WriteFileAsync(s.id, "world/notes.txt", "hello");
        Assert.Equal("hello", await Agent.ReadFileAsync(s.id, "world/notes.txt"));
        await Agent.MkdirAsync(s.id, "logs");
        var root = (await Agent.ListFilesAsync(s.id, ""))!;
        Assert.Contains(root.entries, e => e.name == "world" && e.isDir);
        Assert.Contains(root.entries, e => e.path == "logs" && e.isDir);
        Assert.Equal("world/notes.txt", (await Agent.ListFilesAsync(s.id, "world"))!.entries.Single().path);
        await Agent.DeleteFileAsync(s.id, "world");
        Assert.DoesNotContain((await Agent.ListFilesAsync(s.id, ""))!.entries, e => e.name == "world");

        await Assert.ThrowsAnyAsync<Exception>(() => Agent.ReadFileAsync(s.id, "../../outside.txt"));
        await Assert.ThrowsAnyAsync<Exception>(() => Agent.WriteFileAsync(s.id, "../escape.txt", "x"));
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(s.installDir)!, "escape.txt")));
        // FilesTab reads the status out of the message.
        var ex = await Assert.ThrowsAnyAsync<Exception>(() => Agent.ListFilesAsync("no-such-server", ""));
        Assert.Contains("404", ex.Message);
    }

    [Fact]
    public async Task Backups_are_created_listed_restored_pruned_and_deleted()
    {
        var s = await fx.NewServer("valheim");
        await Agent.WriteFileAsync(s.id, "save.db", "v1");
        Assert.True(await Agent.CreateBackupAsync(s.id, "manual"));
        var first = Assert.Single((await Agent.GetBackupsAsync(s.id))!);
        Assert.StartsWith("manual-", first.name);

        await Agent.WriteFileAsync(s.id, "save.db", "v2");
        await Agent.RestoreBackupAsync(s.id, first.name);
        Assert.Equal("v1", await Agent.ReadFileAsync(s.id, "save.db"));

        Assert.True(await Agent.CreateBackupAsync(s.id, "manual"));
        Assert.True(await Agent.CreateBackupAsync(s.id, "manual"));
        Assert.Equal(3, (await Agent.GetBackupsAsync(s.id))!.Count);
        await Agent.PruneBackupsAsync(s.id, 1);
        var kept = Assert.Single((await Agent.GetBackupsAsync(s.id))!);
        Assert.NotEqual(first.name, kept.name);

        await Agent.DeleteBackupAsync(s.id, kept.name);
        Assert.Empty((await Agent.GetBackupsAsync(s.id))!);
        await Assert.ThrowsAnyAsync<Exception>(() => Agent.RestoreBackupAsync(s.id, kept.name));
    }

    [Fact]
    public async Task Mod_ids_and_mod_files_are_kept_per_game()
    {
        var ark = await fx.NewServer("ark");
        var mods = (await Agent.GetModsAsync(ark.id))!;
        Assert.True(mods.supported);
        Assert.Equal("steam-workshop", mods.provider);
        Assert.True(await Agent.SetModsAsync(ark.id, new List<string> { "731604991", "889745138" }));
        Assert.Equal(new[] { "731604991", "889745138" }, (await Agent.GetModsAsync(ark.id))!.mods);
        Assert.True(await Agent.DownloadModsAsync(ark.id));
        Assert.False((await Agent.GetModFilesAsync(ark.id))!.supported);

        var mc = await fx.NewServer("minecraft");
        Assert.False((await Agent.GetModsAsync(mc.id))!.supported);
        Assert.False(await Agent.SetModsAsync(mc.id, new List<string> { "1" }));
        var valheim = await fx.NewServer("valheim");
        var dll = Path.Combine(fx.DataDir, "ValheimPlus.dll");
        File.WriteAllBytes(dll, new byte[] { 1, 2, 3 });
        Assert.True(await Agent.UploadModFileAsync(valheim.id, "BepInEx/plugins", dll));
        Assert.Equal(new[] { "ValheimPlus.dll" }, (await Agent.GetModFilesAsync(valheim.id))!.folders["BepInEx/plugins"]);
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(valheim.installDir, "BepInEx", "plugins", "ValheimPlus.dll")));
        Assert.False(await Agent.UploadModFileAsync(valheim.id, "mods", dll));
        Assert.True(await Agent.DeleteModFileAsync(valheim.id, "BepInEx/plugins", "ValheimPlus.dll"));
        Assert.Empty((await Agent.GetModFilesAsync(valheim.id))!.folders["BepInEx/plugins"]);
    }

    [Fact]
    public async Task Players_and_server_actions_need_a_running_server()
    {
        var s = await fx.NewServer("valheim");
        Assert.False((await Agent.GetPlayersAsync(s.id))!.online);
        var (ok, err) = await Agent.ServerActionAsync(s.id, "announce", "hi");
        Assert.False(ok);
        Assert.Contains("not running", err);

        await Agent.ActionAsync(s.id, "start");
        var players = (await Agent.GetPlayersAsync(s.id))!;
        Assert.True(players.online);
        Assert.Equal("none", players.source);
        Assert.True((await Agent.ServerActionAsync(s.id, "announce", "hi")).ok);
        Assert.True((await Agent.ServerActionAsync(s.id, "save", null)).ok);
        (ok, err) = await Agent.PlayerActionAsync(s.id, "kick", "Ragnar", null);
        Assert.False(ok);
        Assert.Contains("Ragnar", err);
        await Agent.ActionAsync(s.id, "stop");
    }

    [Fact]
    public async Task Metrics_are_sampled_while_running()
    {
        var s = await fx.NewServer("palworld");
        Assert.Empty((await Agent.GetMetricsAsync(s.id))!.history);
        await Agent.ActionAsync(s.id, "start");
        var m = (await Agent.GetMetricsAsync(s.id))!;
        Assert.Equal("running", m.current);
        Assert.NotEmpty(m.history);
        Assert.True((await Agent.GetSystemMetricsAsync())!.memTotalMb > 0);
        await Agent.ActionAsync(s.id, "stop");
    }

    [Fact]
    public async Task Schedule_tasks_are_stored_listed_and_removed()
    {
        var s = await fx.NewServer("valheim");
        // The shape ScheduleTab sends.
        await Agent.AddScheduleTaskAsync(s.id, new { id = "task_1", kind = "backup", mode = "weekly", weekday = 0, dailyTime = "04:30", enabled = true });
        var t = Assert.Single(await Agent.GetScheduleTasksAsync(s.id));
        Assert.Equal(("backup", "weekly", 0, "04:30"), (t.kind, t.mode, t.weekday, t.dailyTime));
        await Agent.DeleteScheduleTaskAsync(s.id, "task_1");
        Assert.Empty(await Agent.GetScheduleTasksAsync(s.id));
        await Assert.ThrowsAnyAsync<Exception>(() => Agent.DeleteScheduleTaskAsync(s.id, "task_1"));
        Assert.Empty(await Agent.GetScheduleTasksAsync("no-such-server"));
    }

    [Fact]
    public async Task Steam_login_is_stored_a_blank_password_kept_and_anonymous_clears_it()
    {
        await Agent.SaveSteamSettingsAsync("gabe", "secret");
        await Agent.SaveSteamSettingsAsync("gabe", "");
        var st = (await Agent.GetSteamSettingsAsync())!;
        Assert.Equal(("gabe", true, false), (st.username, st.hasPassword, st.anonymous));
        await Agent.SaveSteamSettingsAsync("", "");
        st = (await Agent.GetSteamSettingsAsync())!;
        Assert.Equal(("", false, true), (st.username, st.hasPassword, st.anonymous));
    }

    [Fact]
    public async Task Notifications_are_raised_read_and_cleared()
    {
        await Agent.ClearNotificationsAsync();
        var s = await fx.NewServer("valheim");
        await Agent.ActionAsync(s.id, "start");
        var n = (await Agent.GetNotificationsAsync())!;
        Assert.Contains(n.notifications, x => x.@event == "started" && x.serverId == s.id && !x.read);
        Assert.Contains(n.notifications, x => x.@event == "installed");
        Assert.Equal(n.notifications.Length, n.unread);
        Assert.True(await Agent.MarkNotificationsReadAsync());
        Assert.Equal(0, (await Agent.GetNotificationsAsync())!.unread);
        Assert.True(await Agent.ClearNotificationsAsync());
        Assert.Empty((await Agent.GetNotificationsAsync())!.notifications);
        await Agent.ActionAsync(s.id, "stop");
    }

    [Fact]
    public async Task The_console_stream_carries_the_state_and_log_of_a_start()
    {
        var s = await fx.NewServer("minecraft");
        var states = new List<string>();
        var lines = new List<string>();
        using var log = new LogStream(Agent.ConsoleUrl(s.id));
        log.OnState += st => { lock (states) states.Add(st); };
        log.OnLog += l => { lock (lines) lines.Add(l); };
        await log.ConnectAsync();
        await Agent.ActionAsync(s.id, "start");
        await AgentFixture.Eventually(() => { lock (states) return states.Contains("running"); }, "state running arrives");
        await AgentFixture.Eventually(() => { lock (lines) return lines.Any(l => l.Contains("is running")); }, "start log arrives");
        // Install output went over the same stream before the console was opened.
        lock (lines) Assert.Contains(lines, l => l.Contains("Install finished"));
        await Agent.ActionAsync(s.id, "stop");
    }

    [Fact]
    public async Task The_licence_never_gives_Pro_with_the_stand_in()
    {
        Assert.False(Agent.IsPro);
        await Agent.RestartAsync(fx.DataDir, "PRO-0000-0000-0000");
        var raised = false;
        Action onChange = () => raised = true;
        Agent.ProStatusChanged += onChange;
        await Agent.RefreshProAsync();
        Agent.ProStatusChanged -= onChange;
        Assert.False(Agent.IsPro);
        Assert.False(raised);
        Assert.Equal("dev", await Agent.GetAgentVersionAsync());
    }

    [Fact]
    public async Task Config_values_saved_from_the_form_reach_the_file_and_read_back()
    {
        var s = await fx.NewServer("minecraft");
        var file = Assert.Single((await Agent.GetConfigAsync(s.id))!);
        Assert.Equal("normal", file.values["difficulty"]);
        Assert.Contains(file.fields, f => f.key == "pvp" && f.widget == "boolean");
        await Agent.SaveConfigAsync(s.id, file.path, new Dictionary<string, string> { ["motd"] = "Hello there", ["difficulty"] = "hard" });
        var text = await Agent.ReadFileAsync(s.id, file.path);
        Assert.Contains("motd=Hello there", text);
        Assert.Contains("pvp=true", text);
        var again = Assert.Single((await Agent.GetConfigAsync(s.id))!);
        Assert.Equal(("Hello there", "hard"), (again.values["motd"], again.values["difficulty"]));
        await Assert.ThrowsAnyAsync<Exception>(() => Agent.SaveConfigAsync(s.id, "../other.properties", new()));
    }

    [Fact]
    public async Task Auto_restart_and_webhooks_are_patched_and_listed()
    {
        var s = await fx.NewServer("valheim");
        var hook = new HookDto("hook_1", "Discord", "https://discord.example/api/webhooks/1", new[] { "crashed" }, "", "", true);
        await Agent.UpdateServerAsync(s.id, new { autoRestart = true, hooks = new[] { hook } });
        var listed = (await Agent.GetServersAsync())!.Single(x => x.id == s.id);
        Assert.True(listed.autoRestart);
        Assert.Equal(hook.url, Assert.Single(listed.hooks!).url);
        await Agent.UpdateServerAsync(s.id, new { hooks = Array.Empty<HookDto>() });
        listed = (await Agent.GetServersAsync())!.Single(x => x.id == s.id);
        Assert.True(listed.autoRestart);
        Assert.Empty(listed.hooks!);
    }
}
