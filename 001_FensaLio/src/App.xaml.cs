/*
 * Runs a standalone updater window that waits for a running program to exit, stops its agent
 * processes, and replaces the installed program from a single file or a zip payload. It then
 * relaunches the program. The MainWindow constructor parses the command line once into readonly
 * fields, and the Loaded event starts RunAsync, which steps through the stages in order. Each
 * stage reports through Set, which updates the labels, animates the bar and appends to a log.
 * Blocking extraction and copying run through Task.Run so the window keeps animating. Every path
 * ends in Cleanup and Shutdown, with exit code 0 on success and 1 from FailAsync.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace FensaLio;

public class App : Application
{
    /// <summary>
    /// WPF needs its UI thread in a single-threaded apartment; Run blocks here until Shutdown is
    /// called.
    /// </summary>
    [System.STAThread]
    public static void Main(string[] args)
    {
        var app = new App();
        var win = new MainWindow(args);
        app.Run(win);
    }
}

public class MainWindow : Window
{
    /// <summary>
    /// Stays 0 when --pid is missing or not an integer, which makes WaitForExitAsync return at
    /// once.
    /// </summary>
    private readonly int _pid;
    private readonly string _source;
    /// <summary>
    /// Full path of the installed exe: its folder is the install directory, and it is the file
    /// relaunched at the end.
    /// </summary>
    private readonly string _target;
    /// <summary>
    /// Zip mode is chosen by either the flag or the extension, so "--source u.ZIP" selects it
    /// without --zip.
    /// </summary>
    private readonly bool _isZip;
    /// <summary>
    /// The log sits under the user's temp path, outside the install directory that gets
    /// overwritten.
    /// </summary>
    private readonly string _logPath;
    private TextBlock _status = null!;
    private TextBlock _sub = null!;
    private Border _barFill = null!;
    private Border _barTrack = null!;

    public MainWindow(string[] args)
    {
        _pid = int.TryParse(Arg(args, "--pid"), out var p) ? p : 0;
        _source = Arg(args, "--source") ?? "";
        _target = Arg(args, "--target") ?? "";
        _isZip = args.Contains("--zip") || _source.EndsWith(".zip", System.StringComparison.OrdinalIgnoreCase);
        _logPath = Path.Combine(Path.GetTempPath(), "TorviLia-update", "updater.log");
        BuildUi();
        // Work starts only after loading, so the first status is visible and the bar track has
        // been laid out; RunAsync catches its own exceptions.
        Loaded += async (_, _) => await RunAsync();
    }

    /// <summary>
    /// Returns the token after the first occurrence of key; ["--pid","42"] gives "42", while
    /// ["--pid"] and an absent key give null.
    /// </summary>
    private static string? Arg(string[] args, string key)
    {
        var i = System.Array.IndexOf(args, key);
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }

    // ---------------------------------------------------------------- UI
    private void BuildUi()
    {
        Title = "Lanrolor GSM Updater";
        Width = 460;
        Height = 220;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        // AllowsTransparency requires WindowStyle.None; with the transparent background, only the
        // rounded border is drawn.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;

        var root = new Border
        {
            Background = Bg,
            CornerRadius = new CornerRadius(16),
            BorderBrush = Hair,
            BorderThickness = new Thickness(1),
            Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 40, ShadowDepth = 8, Opacity = 0.6 }
        };

        var stack = new StackPanel { Margin = new Thickness(28, 26, 28, 26) };

        var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 18) };
        header.Children.Add(new Border
        {
            Width = 4, Height = 22, CornerRadius = new CornerRadius(2),
            Background = Red, Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center
        });
        header.Children.Add(new TextBlock
        {
            Text = "LANROLOR GSM", Foreground = TextMain, FontSize = 16,
            FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center
        });
        stack.Children.Add(header);

        _status = new TextBlock { Text = "Preparing update…", Foreground = TextMain, FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) };
        stack.Children.Add(_status);

        _sub = new TextBlock { Text = "", Foreground = TextMuted, FontSize = 12, Margin = new Thickness(0, 0, 0, 18), TextWrapping = TextWrapping.Wrap };
        stack.Children.Add(_sub);

        // The track clips its child, so the left-aligned fill grows from width 0 inside the
        // rounded track.
        _barTrack = new Border { Height = 8, CornerRadius = new CornerRadius(4), Background = Hair, ClipToBounds = true, HorizontalAlignment = HorizontalAlignment.Stretch };
        _barFill = new Border { Height = 8, Width = 0, CornerRadius = new CornerRadius(4), HorizontalAlignment = HorizontalAlignment.Left, Background = Red };
        _barTrack.Child = _barFill;
        stack.Children.Add(_barTrack);

        root.Child = stack;
        Content = root;
    }

    private static readonly Brush Bg = new SolidColorBrush(Color.FromRgb(18, 18, 22));
    private static readonly Brush Card = new SolidColorBrush(Color.FromRgb(26, 26, 32));
    private static readonly Brush Hair = new SolidColorBrush(Color.FromRgb(42, 42, 51));
    private static readonly Brush Red = new SolidColorBrush(Color.FromRgb(209, 4, 4));
    private static readonly Brush TextMain = new SolidColorBrush(Color.FromRgb(244, 244, 246));
    private static readonly Brush TextMuted = new SolidColorBrush(Color.FromRgb(138, 138, 150));

    /// <summary>
    /// Write errors are swallowed so a locked or unwritable log never stops the update.
    /// </summary>
    private void Log(string m)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_logPath)!);
            File.AppendAllText(_logPath, $"[{System.DateTime.Now:HH:mm:ss}] {m}{System.Environment.NewLine}");
        }
        catch { }
    }

    /// <summary>
    /// pct is a fraction clamped to 0..1, and the target width falls back to 400 before layout;
    /// 0.45 on a 402-pixel track animates to about 180.9. The logged percent truncates, so 0.05
    /// logs as 5%.
    /// </summary>
    private void Set(double pct, string status, string sub = "")
    {
        _status.Text = status;
        _sub.Text = sub;
        var fullW = (_barTrack.ActualWidth > 0 ? _barTrack.ActualWidth : 400) * System.Math.Clamp(pct, 0, 1);
        var anim = new DoubleAnimation { To = fullW, Duration = System.TimeSpan.FromMilliseconds(280), EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
        _barFill.BeginAnimation(FrameworkElement.WidthProperty, anim);
        Log($"{(int)(pct * 100)}% {status} {sub}");
    }

    // ---------------------------------------------------------------- logic
    private async Task RunAsync()
    {
        try
        {
            // The old program must be gone first so its files are no longer locked for
            // replacement.
            Set(0.05, "Finishing update…", "Waiting for Lanrolor GSM to close.");
            await WaitForExitAsync();

            Set(0.30, "Stopping background services…", "");
            KillAgents();
            // Process.Kill does not wait for exit, so this pause gives the killed agents time to
            // end before their files are overwritten.
            await Task.Delay(800);

            if (_isZip)
            {
                Set(0.45, "Extracting update…", "");
                var extractedDir = await Task.Run(ExtractZip);
                if (extractedDir == null)
                {
                    await FailAsync("Could not find the app inside the update package.");
                    return;
                }
                Set(0.65, "Installing new version…", "");
                // The payload root maps onto the folder holding the target, so the zip's layout
                // below the exe mirrors the install directory.
                var targetDir = Path.GetDirectoryName(_target)!;
                if (!await Task.Run(() => CopyTreeWithRetry(extractedDir, targetDir)))
                {
                    await FailAsync("Could not replace program files. Antivirus may be blocking it.");
                    return;
                }
                Set(0.9, "Restarting Lanrolor GSM…", "");
                await Task.Delay(500);
                // A failed relaunch is only logged; the files are already replaced, so the run
                // still reports success.
                try { Process.Start(new ProcessStartInfo(_target) { UseShellExecute = true, WorkingDirectory = targetDir }); }
                catch (System.Exception ex) { Log("relaunch failed: " + ex.Message); }
                Set(1.0, "Done!", "Lanrolor GSM has been updated.");
                await Task.Delay(900);
                Cleanup();
                Application.Current.Shutdown(0);
                return;
            }

            // Single-file mode overwrites the target with the source directly.
            Set(0.65, "Installing new version…", "");
            var ok = await Task.Run(() => CopyWithRetry(_source, _target));
            if (!ok)
            {
                await FailAsync("Could not replace the program file. Antivirus may be blocking it.");
                return;
            }

            Set(0.9, "Restarting Lanrolor GSM…", "");
            await Task.Delay(500);
            try { Process.Start(new ProcessStartInfo(_target) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(_target) }); }
            catch (System.Exception ex) { Log("relaunch failed: " + ex.Message); }

            Set(1.0, "Done!", "Lanrolor GSM has been updated.");
            await Task.Delay(900);
            Cleanup();
            Application.Current.Shutdown(0);
        }
        catch (System.Exception ex)
        {
            Log("fatal: " + ex);
            await FailAsync("Update failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Polls every 500 ms for up to 120 rounds, about 60 seconds, then continues regardless.
    /// GetProcessById throws when the id is no longer running, and that counts as exited.
    /// </summary>
    private async Task WaitForExitAsync()
    {
        if (_pid <= 0) return;
        for (int i = 0; i < 120; i++)
        {
            try { if (Process.GetProcessById(_pid).HasExited) break; }
            catch { break; }
            await Task.Delay(500);
        }
    }

    /// <summary>
    /// Kills every process with the agent name; per-process failures, such as one that has already
    /// exited, are ignored.
    /// </summary>
    private void KillAgents()
    {
        foreach (var name in new[] { "lanrolor-gsm-agent" })
        {
            try
            {
                foreach (var p in Process.GetProcessesByName(name))
                {
                    try { p.Kill(); } catch { }
                }
            }
            catch { }
        }
    }

    /// <summary>Extracts the update ZIP next to the source and returns the payload root (the folder
    /// that holds the target exe), or null if no exe can be found.</summary>
    private string? ExtractZip()
    {
        // A previous extraction folder is removed first, because ExtractToDirectory throws if a
        // file it writes already exists.
        var extractDir = Path.Combine(Path.GetDirectoryName(_source)!, "extracted");
        try { if (Directory.Exists(extractDir)) Directory.Delete(extractDir, true); } catch { }
        ZipFile.ExtractToDirectory(_source, extractDir);
        var name = Path.GetFileName(_target);
        // Prefers a file named like the target anywhere in the tree, otherwise the first .exe
        // found; that fallback depends on file-system enumeration order.
        var exe = Directory.EnumerateFiles(extractDir, name, SearchOption.AllDirectories).FirstOrDefault()
                  ?? Directory.EnumerateFiles(extractDir, "*.exe", SearchOption.AllDirectories).FirstOrDefault();
        if (exe == null) { Log("no exe in zip"); return null; }
        var root = Path.GetDirectoryName(exe)!;
        Log("payload root = " + root);
        return root;
    }

    /// <summary>Copies every payload file into the install dir. Whole-file replacement; locked
    /// files are retried, and any other file that still fails makes the whole copy fail.</summary>
    private bool CopyTreeWithRetry(string src, string dst)
    {
        try
        {
            // hasAgent only affects the log and never the result.
            int copied = 0, failed = 0;
            bool hasAgent = false;
            // The updater's own exe and dll are in use while it runs, so they can't be replaced and
            // don't fail the copy.
            var self = Path.GetFileNameWithoutExtension(System.Environment.ProcessPath);
            foreach (var file in Directory.EnumerateFiles(src, "*", SearchOption.AllDirectories))
            {
                var rel = Path.GetRelativePath(src, file);
                // Separators are normalized so the agent folder is detected whichever slash the
                // relative path uses.
                if (rel.Replace('\\', '/').StartsWith("agent/", System.StringComparison.OrdinalIgnoreCase))
                    hasAgent = true;
                var dest = Path.Combine(dst, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                // Failures on files whose base name matches the updater are logged but not
                // counted; with self "Updater", a locked "Updater.dll" does not fail the copy.
                if (CopyWithRetry(file, dest)) copied++; else { if (!string.Equals(Path.GetFileNameWithoutExtension(rel), self, System.StringComparison.OrdinalIgnoreCase)) failed++; Log("failed copying " + rel); }
            }
            Log($"copied {copied} files, {failed} failed, agent present in payload: {hasAgent}");
            if (!hasAgent)
                Log("WARNING: no agent/ folder in update payload - the agent will NOT be updated. The published zip must include agent/.");
            // Success also requires the target exe to exist afterwards, which catches a payload
            // that lacks it.
            return failed == 0 && File.Exists(_target);
        }
        catch (System.Exception ex) { Log("CopyTree error: " + ex.Message); return false; }
    }

    private string? ExtractExe()
    {
        var extractDir = Path.Combine(Path.GetDirectoryName(_source)!, "extracted");
        try { if (Directory.Exists(extractDir)) Directory.Delete(extractDir, true); } catch { }
        ZipFile.ExtractToDirectory(_source, extractDir);
        var name = Path.GetFileName(_target);
        var exe = Directory.EnumerateFiles(extractDir, name, SearchOption.AllDirectories).FirstOrDefault()
                  ?? Directory.EnumerateFiles(extractDir, "*.exe", SearchOption.AllDirectories).FirstOrDefault();
        Log("extracted exe = " + (exe ?? "(none)"));
        return exe;
    }

    private bool CopyWithRetry(string from, string to)
    {
        // Makes up to 12 attempts one second apart, about 12 seconds per file, with overwrite on.
        // Thread.Sleep blocks, so callers run this on a worker thread through Task.Run.
        for (int i = 0; i < 12; i++)
        {
            try { File.Copy(from, to, true); return true; }
            catch (System.Exception ex)
            {
                Log($"copy attempt {i + 1} failed: {ex.Message}");
                System.Threading.Thread.Sleep(1000);
            }
        }
        return false;
    }

    /// <summary>
    /// Shows the error in a lighter red and relaunches whatever target file exists, old or partly
    /// replaced, so the user is left with a runnable program. It waits 3.5 seconds so the message
    /// can be read, then exits with code 1.
    /// </summary>
    private async Task FailAsync(string message)
    {
        Set(1.0, "Update could not complete", message);
        _barFill.Background = new SolidColorBrush(Color.FromRgb(224, 58, 58));
        try
        {
            if (File.Exists(_target))
                Process.Start(new ProcessStartInfo(_target) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(_target) });
        }
        catch { }
        await Task.Delay(3500);
        Cleanup();
        Application.Current.Shutdown(1);
    }

    /// <summary>
    /// Deletes the extraction folder and the downloaded source and ignores errors; a partial delete
    /// leaves leftovers, which the next ExtractZip clears.
    /// </summary>
    private void Cleanup()
    {
        try
        {
            var dir = Path.Combine(Path.GetDirectoryName(_source)!, "extracted");
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            if (File.Exists(_source)) File.Delete(_source);
        }
        catch { }
    }
}
