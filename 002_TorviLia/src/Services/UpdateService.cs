using System.IO;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;

namespace TorviLia.Services;

// Checks the Lanrolor update server for a new GSM release and (if available)
// downloads + swaps the app binary, then relaunches.
public sealed class UpdateService
{
    public static UpdateService Current { get; } = new();

    private const string DefaultUpdateBase = "https://update.lanrolor.example";
    // TORVILIA_UPDATE_URL, read at each use, points the update check at another server, such as
    // a local one.
    private static string UpdateBase =>
        Environment.GetEnvironmentVariable("TORVILIA_UPDATE_URL") is { Length: > 0 } url ? url.TrimEnd('/') : DefaultUpdateBase;
    private const string Product = "torvilia";
    private const string Channel = "stable";

    /// <summary>
    /// One client serves both the check and the download, each request limited by the 10-second
    /// timeout.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };

    public record UpdateInfo(
        bool Available,
        string LatestVersion,
        string CurrentVersion,
        string? Changelog,
        bool Critical,
        string? DownloadUrl,
        string? InstallerUrl);

    // The app's real version. The release number lives in the
    // InformationalVersion, so that is read first; the file version and the
    // assembly version are only fallbacks.
    public string CurrentVersion
    {
        get
        {
            var asm = System.Reflection.Assembly.GetExecutingAssembly();

            // 1. InformationalVersion, stripped of any +commit suffix
            //    (e.g. "0.1.4+abc1234" -> "0.1.4").
            var informational = asm.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrEmpty(informational))
            {
                var plus = informational.IndexOf('+');
                // The check is plus > 0, so a string starting with '+' is kept whole and then
                // rejected by LooksLikeVersion.
                var trimmed = plus > 0 ? informational[..plus] : informational;
                if (LooksLikeVersion(trimmed)) return trimmed;
            }

            // 2. AssemblyFileVersion, trimmed to three parts.
            var fileVersion = asm.GetCustomAttribute<System.Reflection.AssemblyFileVersionAttribute>()?.Version;
            if (LooksLikeVersion(fileVersion))
            {
                return TrimTo3(fileVersion!);
            }

            // 3. AssemblyVersion.
            var asmVersion = asm.GetName().Version?.ToString(3);
            if (LooksLikeVersion(asmVersion))
            {
                return asmVersion!;
            }

            // Reported when no attribute yields a usable version. Any published release then
            // compares newer than this.
            return "0.0.0";
        }
    }

    private static bool LooksLikeVersion(string? v) =>
        !string.IsNullOrWhiteSpace(v) && v != "0.0.0" && v != "1.0.0.0" && char.IsDigit(v[0]);

    private static string TrimTo3(string v)
    {
        var parts = v.Split('.');
        return parts.Length >= 3 ? $"{parts[0]}.{parts[1]}.{parts[2]}" : v;
    }

    private record LatestDto(
        string? version,
        string? changelog,
        bool? is_critical,
        bool? update_available,
        string? download_url,
        FilePart? update,
        FilePart? installer);

    private record FilePart(
        string? download_url,
        long file_size);

    /// <summary>
    /// Returns null both on failure and when no version is published. It never throws, so callers
    /// cannot tell those cases apart.
    /// </summary>
    public async Task<UpdateInfo?> CheckAsync()
    {
        try
        {
            // The machine name is escaped because it can contain characters that are not valid in
            // a query string.
            var domain = Uri.EscapeDataString(Environment.MachineName);
            var url = $"{UpdateBase}/index.php?product={Product}&current={Uri.EscapeDataString(CurrentVersion)}&channel={Channel}&domain={domain}";
            DiagLog.Current.Write("update", $"checking {url} (current={CurrentVersion})");
            var dto = await _http.GetFromJsonAsync<LatestDto>(url);
            if (dto?.version == null) { DiagLog.Current.Write("update", "server returned no version field (nothing published yet?)"); return null; }

            // The server's update_available flag wins when present. Only when it is absent are the
            // versions compared, so the server can withhold or force an update whatever the
            // version numbers say.
            var available = dto.update_available ?? CompareVersions(dto.version, CurrentVersion) > 0;
            DiagLog.Current.Write("update", $"latest={dto.version} current={CurrentVersion} available={available}");
            // Updates ship as .zip to the server; installers (if any) ship as
            // .exe downloads and go straight to Windows installer flow.
            return new UpdateInfo(
                available,
                dto.version,
                CurrentVersion,
                dto.changelog,
                dto.is_critical ?? false,
                dto.download_url ?? dto.update?.download_url,
                dto.installer?.download_url);
        }
        catch (Exception ex)
        {
            // Never block startup on an update check failure.
            DiagLog.Current.Write("update", "check failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Compares only the first three numeric parts. Reading stops at the first character that is
    /// not a digit or dot, so "1.2.3-beta" equals "1.2.3", and "v1.2.3" reads as 0.0.0. Missing
    /// parts count as 0, so "1.2" equals "1.2.0". Returns negative, zero or positive like
    /// CompareTo.
    /// </summary>
    public static int CompareVersions(string a, string b)
    {
        static int[] Parse(string v)
        {
            var clean = new string(v.TakeWhile(c => char.IsDigit(c) || c == '.').ToArray());
            var parts = clean.Split('.', StringSplitOptions.RemoveEmptyEntries);
            int[] nums = new int[3];
            // TryParse leaves 0 when a part fails or overflows int, e.g. "99999999999" compares as
            // 0.
            for (int i = 0; i < 3 && i < parts.Length; i++) int.TryParse(parts[i], out nums[i]);
            return nums;
        }

        var pa = Parse(a);
        var pb = Parse(b);
        for (int i = 0; i < 3; i++)
        {
            if (pa[i] != pb[i]) return pa[i].CompareTo(pb[i]);
        }
        return 0;
    }

    // Download the server's .zip into the temp dir, then hand off to
    // FensaLio.exe — a dedicated, robust swap-and-relaunch program.
    // It takes over from here because once this app exits, whatever runs in
    // our own process (including a PowerShell child we spawned) can die with
    // it before the copy completes, leaving the install on the old version.
    // The updater is a standalone exe that waits for us to exit, extracts,
    // copies, retries the copy until it succeeds, and relaunches.
    public async Task<bool> DownloadAndInstallAsync(UpdateInfo info, Action<double, string> onProgress, CancellationToken ct = default)
    {
        try
        {
            var dl = info.DownloadUrl ?? $"{UpdateBase}/latest.php?product={Product}&kind=zip&channel={Channel}";
            DiagLog.Current.Write("update", "downloading " + dl);
            onProgress(0, "Starting download…");
            var tmpDir = Path.Combine(Path.GetTempPath(), "TorviLia-update");
            Directory.CreateDirectory(tmpDir);
            // The body lands under a neutral name first, because the final extension depends on
            // the sniffed content rather than the URL.
            var rawPath = Path.Combine(tmpDir, "download.bin");
            string? serverName;

            using (var resp = await _http.GetAsync(dl, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                resp.EnsureSuccessStatusCode();
                // The encoded FileNameStar is preferred over the plain FileName. Surrounding
                // quotes are trimmed before the setup/installer name test.
                serverName = resp.Content.Headers.ContentDisposition?.FileNameStar
                             ?? resp.Content.Headers.ContentDisposition?.FileName;
                serverName = serverName?.Trim('"');

                // With no Content-Length the total is -1, and progress is reported as -1 to signal
                // an unknown fraction. MB figures use integer division, e.g. 1,572,864 bytes shows
                // as 1.
                var total = resp.Content.Headers.ContentLength ?? -1;
                await using var src = await resp.Content.ReadAsStreamAsync(ct);
                // FileMode.Create truncates any leftover from an earlier attempt.
                await using var fs = new FileStream(rawPath, FileMode.Create, FileAccess.Write, FileShare.None);
                var buffer = new byte[81920];
                long read = 0;
                int n;
                while ((n = await src.ReadAsync(buffer, ct)) > 0)
                {
                    await fs.WriteAsync(buffer.AsMemory(0, n), ct);
                    read += n;
                    if (total > 0) onProgress(Math.Clamp((double)read / total, 0, 1), $"Downloading… {read/1024/1024} / {total/1024/1024} MB");
                    else onProgress(-1, $"Downloading… {read/1024/1024} MB");
                }
            }

            // ---- auto-detect what we actually downloaded, don't trust the URL ----
            var kind = DetectFileKind(rawPath);
            // This runs after the using block has closed the stream, so the logged length is the
            // final size.
            DiagLog.Current.Write("update", $"downloaded {new FileInfo(rawPath).Length} bytes; server name='{serverName}'; detected kind={kind}");

            if (kind == FileKind.Unknown)
            {
                DiagLog.Current.Write("update", "downloaded file is neither a Windows exe (MZ) nor a zip (PK) - aborting to avoid corrupting the install");
                onProgress(1, "Update file invalid. Please download manually.");
                return false;
            }

            // An .exe whose server name marks it as a setup/installer.
            var serverLower = (serverName ?? "").ToLowerInvariant();
            // Only an exe can count as a setup, and only when the server name says so. Any other
            // exe, and every zip, goes through the binary swap.
            var isSetup = kind == FileKind.Exe && (serverLower.Contains("setup") || serverLower.Contains("installer"));

            var ext = kind == FileKind.Zip ? ".zip" : ".exe";
            var downloaded = Path.Combine(tmpDir, "TorviLia-update" + ext);
            // File.Move without overwrite fails if the destination exists, so a previous download
            // is removed first.
            if (File.Exists(downloaded)) File.Delete(downloaded);
            File.Move(rawPath, downloaded);

            onProgress(1.0, "Download complete. Applying update…");

            // A setup just launches — the installer handles replacing.
            if (isSetup)
            {
                // UseShellExecute lets Windows show its elevation prompt for an installer that
                // asks for one.
                Process.Start(new ProcessStartInfo(downloaded) { UseShellExecute = true });
                ApplyShutdown();
                return true;
            }

            // ---- zip or runtime-less exe: hand off to FensaLio.exe ----
            var target = Environment.ProcessPath ?? System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
            if (string.IsNullOrEmpty(target))
            {
                DiagLog.Current.Write("update", "could not resolve current exe path");
                return false;
            }
            DiagLog.Current.Write("update", "target exe to replace: " + target);

            // The updater receives this process's id and waits for it to exit. Shutdown therefore
            // has to follow the launch, never precede it.
            if (!LaunchUpdater(downloaded, target, kind == FileKind.Zip))
            {
                // Fallback for machines where the updater couldn't ship (shouldn't happen).
                DiagLog.Current.Write("update", "updater app not found, using fallback helper");
                var helper = WriteSwapHelper(downloaded, target);
                Process.Start(new ProcessStartInfo("powershell.exe",
                    $"-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"{helper}\"")
                    { UseShellExecute = false, CreateNoWindow = true });
            }

            // Both the updater and the fallback script wait for this process to exit before
            // touching the target exe.
            ApplyShutdown();
            return true;
        }
        catch (Exception ex)
        {
            DiagLog.Current.Write("update", "download/install failed: " + ex.Message);
            return false;
        }
    }

    // Spawn FensaLio.exe. It waits for us to exit, swaps the binary
    // (extracting the zip first if needed), and relaunches the app. Returns
    // false if the updater exe isn't found or can't be started, so the caller
    // can fall back to the PowerShell helper.
    private static bool LaunchUpdater(string source, string target, bool isZip)
    {
        try
        {
            var baseDir = AppContext.BaseDirectory;
            // Check the app's BaseDirectory first, then the target exe's directory.
            var candidate = Path.Combine(baseDir, "FensaLio.exe");
            if (!File.Exists(candidate))
            {
                // Also probe the target's directory as a deployment convenience.
                var targetDir = Path.GetDirectoryName(target) ?? baseDir;
                var alt = Path.Combine(targetDir, "FensaLio.exe");
                if (File.Exists(alt)) candidate = alt;
                else return false;
            }

            var pid = Environment.ProcessId;
            var args = $"--pid {pid} --source \"{source}\" --target \"{target}\"" + (isZip ? " --zip" : "");
            Process.Start(new ProcessStartInfo(candidate, args) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex)
        {
            DiagLog.Current.Write("update", "failed to launch updater: " + ex.Message);
            return false;
        }
    }

    private enum FileKind { Unknown, Exe, Zip }

    // Classify by magic bytes - far more reliable than the URL/name.
    private static FileKind DetectFileKind(string path)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read);
            var sig = new byte[2];
            // An empty or one-byte file is Unknown. "MZ" and "PK" are the standard exe and zip
            // signatures.
            if (fs.Read(sig, 0, 2) < 2) return FileKind.Unknown;
            if (sig[0] == 'M' && sig[1] == 'Z') return FileKind.Exe;
            if (sig[0] == 'P' && sig[1] == 'K') return FileKind.Zip;
            return FileKind.Unknown;
        }
        catch { return FileKind.Unknown; }
    }

    // Writes a small PowerShell script that: waits for the current process to
    // exit, extracts the zip (if applicable) or copies the exe into place,
    // then relaunches the app. Runs detached so it survives our shutdown.
    private static string WriteSwapHelper(string downloaded, string targetExe)
    {
        // The log, the extracted folder and the script itself all live beside the download in the
        // temp folder. The script deletes these after relaunching, apart from the log.
        var dir = Path.GetDirectoryName(downloaded)!;
        var logPath = Path.Combine(dir, "apply-update.log");
        var thisPid = Process.GetCurrentProcess().Id;
        var targetDir = Path.GetDirectoryName(targetExe)!;
        var exeName = Path.GetFileName(targetExe);

        // The exe with the target's own name is taken first, then any exe in the archive. If none
        // is found $newExe is null, the copy loop is skipped, and the old binary is relaunched.
        var zipBlock = downloaded.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
            ? $@"
Step 45 'Extracting update...'
Expand-Archive -Force '{downloaded.Replace("'", "''")}' '{dir.Replace("'", "''")}\extracted'
$found = Get-ChildItem -Path '{dir.Replace("'", "''")}\extracted' -Recurse -Filter '{exeName.Replace("'", "''")}' | Select-Object -First 1
if (-not $found) {{ $found = Get-ChildItem -Path '{dir.Replace("'", "''")}\extracted' -Recurse -Filter '*.exe' | Select-Object -First 1 }}
if ($found) {{ $newExe = $found.FullName }} else {{ $newExe = $null }}
Log ('new exe = ' + $newExe)
"
            : "";

        // Every interpolated path is single-quoted with ' doubled, the PowerShell escape inside
        // literal strings. The copy is retried up to 10 times, one second apart, because the
        // target can stay locked briefly after exit.
        var script = $@"
$ErrorActionPreference = 'SilentlyContinue'
$log = '{logPath.Replace("'", "''")}'
function Log($m) {{ Add-Content -Path $log -Value ((Get-Date -Format HH:mm:ss) + ' ' + $m) }}
Log 'apply-update start'

Add-Type -AssemblyName System.Windows.Forms
Add-Type -AssemblyName System.Drawing
$form = New-Object System.Windows.Forms.Form
$form.Text = 'TorviLia Update'
$form.Size = New-Object System.Drawing.Size(420,150)
$form.StartPosition = 'CenterScreen'
$form.FormBorderStyle = 'FixedDialog'
$form.BackColor = [System.Drawing.Color]::FromArgb(21,21,26)
$form.TopMost = $true
$lbl = New-Object System.Windows.Forms.Label
$lbl.Location = New-Object System.Drawing.Point(20,18)
$lbl.Size = New-Object System.Drawing.Size(380,24)
$lbl.ForeColor = [System.Drawing.Color]::White
$lbl.Text = 'Finishing update...'
$form.Controls.Add($lbl)
$bar = New-Object System.Windows.Forms.ProgressBar
$bar.Location = New-Object System.Drawing.Point(20,55)
$bar.Size = New-Object System.Drawing.Size(370,20)
$bar.Style = 'Continuous'
$bar.Minimum = 0; $bar.Maximum = 100; $bar.Value = 5
$form.Controls.Add($bar)
$form.Show(); $form.Refresh()
function Step($v,$t) {{ $bar.Value = $v; $lbl.Text = $t; $form.Refresh(); Log $t }}

Step 10 'Waiting for app to close...'
while (Get-Process -Id {thisPid} -ErrorAction SilentlyContinue) {{ Start-Sleep -Milliseconds 500; $form.Refresh() }}
Log 'app exited'
Step 30 'Stopping background agent...'
Get-Process -Name 'torvilia-agent' -ErrorAction SilentlyContinue | Stop-Process -Force
Start-Sleep -Seconds 1

$newExe = '{downloaded.Replace("'", "''")}'
{zipBlock}
Step 65 'Installing new version...'
$target = '{targetExe.Replace("'", "''")}'
$ok = $false
for ($i=0; $newExe -and $i -lt 10; $i++) {{
  try {{ Copy-Item -Path $newExe -Destination $target -Force -ErrorAction Stop; $ok = $true; break }}
  catch {{ Start-Sleep -Seconds 1 }}
}}
if ($ok) {{ Log 'copied OK' }} else {{ Log 'ERROR: copy failed' }}
Step 90 'Restarting TorviLia...'
Start-Sleep -Milliseconds 500
Start-Process -FilePath $target -WorkingDirectory '{targetDir.Replace("'", "''")}'
Step 100 'Done'
Start-Sleep -Milliseconds 600
$form.Close()
Remove-Item -Force '{downloaded.Replace("'", "''")}' -ErrorAction SilentlyContinue
Remove-Item -Recurse -Force '{dir.Replace("'", "''")}\extracted' -ErrorAction SilentlyContinue
Remove-Item -Force $MyInvocation.MyCommand.Path -ErrorAction SilentlyContinue
";
        var helperPath = Path.Combine(dir, "apply-update.ps1");
        File.WriteAllText(helperPath, script);
        return helperPath;
    }

    private static void ApplyShutdown()
    {
        // A failing agent shutdown is ignored so the app still exits and the swap can proceed.
        try { AgentService.Current.Shutdown(); } catch { }
        // Application.Shutdown must run on the UI thread, and this method can be reached from an
        // async continuation on another thread.
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
            System.Windows.Application.Current.Shutdown());
    }
}
