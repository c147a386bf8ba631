/*
 * Tests UpdateService on four points: how version strings order, how the running version reads,
 * refusing a download that is neither an exe nor a zip, and a full update check. The last test
 * runs a local HubStandIn serving release files from a temp folder and points the service at it
 * through TORVILIA_UPDATE_URL.
 */
using System.Net;
using TorviLia.Services;
using Xunit;

namespace TorviLia.Tests;

public class UpdateServiceTests
{
    /// <summary>
    /// Parts compare as numbers, so 10 beats 9. A "-beta" suffix makes no difference, and "2.0"
    /// must equal "2.0.0".
    /// </summary>
    [Theory]
    [InlineData("1.2.10", "1.2.9", 1)]
    [InlineData("0.9.0", "1.0.0", -1)]
    [InlineData("1.2.3-beta", "1.2.3", 0)]
    [InlineData("2.0", "2.0.0", 0)]
    public void CompareVersions_compares_the_numeric_parts(string a, string b, int sign) =>
        Assert.Equal(sign, Math.Sign(UpdateService.CompareVersions(a, b)));

    [Fact]
    public void CurrentVersion_is_the_informational_version_without_its_commit_suffix()
    {
        var v = UpdateService.Current.CurrentVersion;
        // Exactly three dotted numbers, so any commit suffix must be gone.
        Assert.Matches(@"^\d+\.\d+\.\d+$", v);
        Assert.NotEqual("0.0.0", v);
    }

    [Fact]
    public async Task A_download_that_is_neither_exe_nor_zip_is_refused_and_nothing_is_applied()
    {
        var port = HubStandIn.FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Answers only the first request, with an HTML body that is neither an exe nor a zip.
        _ = Task.Run(async () =>
        {
            var ctx = await listener.GetContextAsync();
            var body = "<html>not an update</html>"u8.ToArray();
            ctx.Response.ContentLength64 = body.Length;
            await ctx.Response.OutputStream.WriteAsync(body);
            ctx.Response.Close();
        });
        var tmp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "TorviLia-update")).FullName;
        // Removes leftovers from earlier runs, so the File.Exists checks below see only what this
        // download leaves.
        foreach (var f in new[] { "TorviLia-update.zip", "TorviLia-update.exe" }) File.Delete(Path.Combine(tmp, f));
        var target = Environment.ProcessPath!;
        // The running executable's write time, compared at the end to show nothing replaced it.
        var stamp = File.GetLastWriteTimeUtc(target);

        var lines = new List<string>();
        // The URL ends in .zip, so only the downloaded content can show that the file is invalid.
        var info = new UpdateService.UpdateInfo(true, "9.9.9", "1.0.0", null, false, $"http://127.0.0.1:{port}/TorviLia.zip", null);
        Assert.False(await UpdateService.Current.DownloadAndInstallAsync(info, (_, line) => lines.Add(line)));

        // The refusal is reported through the last progress line.
        Assert.Contains("invalid", lines[^1]);
        Assert.False(File.Exists(Path.Combine(tmp, "TorviLia-update.zip")));
        Assert.False(File.Exists(Path.Combine(tmp, "TorviLia-update.exe")));
        Assert.Equal(stamp, File.GetLastWriteTimeUtc(target));
    }

    [Fact]
    public async Task The_check_through_the_hub_stand_in_offers_only_a_newer_release()
    {
        var releases = Directory.CreateTempSubdirectory("torvilia-releases-").FullName;
        var current = UpdateService.Current.CurrentVersion;
        // A release matching the running version must not be offered.
        File.WriteAllText(Path.Combine(releases, $"TorviLia-{current}.zip"), "PK");
        using var hub = await HubStandIn.StartAsync(releases);
        Environment.SetEnvironmentVariable("TORVILIA_UPDATE_URL", hub.Url + "/");
        try
        {
            using var http = new HttpClient();

            var same = await UpdateService.Current.CheckAsync();
            Assert.NotNull(same);
            Assert.False(same.Available);

            // A newer release with a .txt beside it, whose text must come back as the changelog.
            File.WriteAllText(Path.Combine(releases, "TorviLia-99.1.0.zip"), "PK");
            File.WriteAllText(Path.Combine(releases, "TorviLia-99.1.0.txt"), "Faster backups.");
            var newer = (await UpdateService.Current.CheckAsync())!;
            Assert.True(newer.Available);
            Assert.Equal(("99.1.0", "Faster backups."), (newer.LatestVersion, newer.Changelog));
            // Downloads go through latest.php, which must name the actual zip in
            // Content-Disposition.
            Assert.StartsWith(hub.Url + "/latest.php", newer.DownloadUrl);
            var zip = await http.GetAsync(newer.DownloadUrl);
            Assert.Equal("TorviLia-99.1.0.zip", zip.Content.Headers.ContentDisposition?.FileName?.Trim('"'));
        }
        finally
        {
            // Cleared so that other tests do not inherit the local hub's URL.
            Environment.SetEnvironmentVariable("TORVILIA_UPDATE_URL", null);
            Directory.Delete(releases, true);
        }
    }
}
