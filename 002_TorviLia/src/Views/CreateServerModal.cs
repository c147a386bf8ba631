/*
 * Builds and shows a modal for creating a new server for one catalog game, or importing an
 * existing one from a folder. The dialog shows a banner, optional recommended specs, a name field,
 * an install-folder field with a folder picker, and Minecraft type and version fields when the
 * game installs that way. The folder field starts with a path that is free on disk. A background
 * fetch of the known servers may then replace it with a path no listed server uses, unless the
 * user has already typed in it. Create and Import call the agent service, close the modal on
 * success and report the new server through the caller's callback.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TorviLia.Services;

namespace TorviLia.Views;

/// <summary>
/// Pre-create modal: shows game details + recommended specs and lets the user pick
/// an install location via a real Windows folder-browse dialog before creating the server.
/// </summary>
public static class CreateServerModal
{
    /// <summary>
    /// Returns null when the key is missing, so the control keeps its default style.
    /// </summary>
    private static Style? St(string k) => Application.Current.TryFindResource(k) as Style;
    /// <summary>
    /// Falls back to gray so a missing brush never leaves a control without a colour.
    /// </summary>
    private static Brush Br(string k) => Application.Current.TryFindResource(k) as Brush ?? Brushes.Gray;

    /// <summary>
    /// The callback receives the server plus the Minecraft type and version picked here; an import
    /// always passes null for both.
    /// </summary>
    public static void Show(GameDto game, Action<ServerDto, string?, string?> onCreated)
    {
        var nameBox = new TextBox { Style = St("Input"), Text = $"My {game.name} Server", Margin = new Thickness(0, 6, 0, 16) };
        var dirBox  = new TextBox { Style = St("Input"), Text = UniqueInstallDir(System.IO.Path.Combine(App.ServersDir, game.id), null) };
        // Once the user types their own folder, stop auto-updating it.
        var userEditedDir = false;
        // Only edits made while the box has keyboard focus count as the user's own, so text set
        // from code, such as the background refresh, does not latch the flag.
        dirBox.TextChanged += (_, _) => { if (dirBox.IsKeyboardFocusWithin) userEditedDir = true; };
        // Use the server list we already know to suggest a folder no other server occupies.
        _ = RefreshDefaultDirAsync(dirBox, System.IO.Path.Combine(App.ServersDir, game.id), () => userEditedDir);
        // These stay null unless the game installs via "minecraft"; the local functions below
        // capture them and read them only when Create is clicked.
        ComboBox? typeBox = null;    TextBox? versionBox = null;

        var stack = new StackPanel { Width = 460 };

        // Game header hero with the store-banner image (when the catalog provides one).
        var hero = new Grid { Height = 140, Margin = new Thickness(0, 0, 0, 18) };
        var heroBg = new Border
        {
            CornerRadius = new System.Windows.CornerRadius(10),
            ClipToBounds = true,
            Background = Br("SurfaceRaised")
        };
        // Only absolute http or https icons are loaded; anything else keeps the plain
        // raised-surface background.
        if (!string.IsNullOrWhiteSpace(game.icon) &&
            (game.icon.StartsWith("http://") || game.icon.StartsWith("https://")))
        {
            try
            {
                var img = new BitmapImage();
                img.BeginInit();
                img.UriSource = new Uri(game.icon);
                // OnLoad keeps the decoded image in memory instead of reading from the source on
                // demand.
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.EndInit();
                heroBg.Child = new Image { Source = img, Stretch = System.Windows.Media.Stretch.UniformToFill };
            }
            catch { /* no artwork — fallback stands */ }
        }
        hero.Children.Add(heroBg);
        // A vertical gradient from transparent at the top to dark at the bottom, drawn over the
        // artwork so the white title at the bottom stays readable.
        hero.Children.Add(new Border
        {
            CornerRadius = new System.Windows.CornerRadius(10),
            Background = new System.Windows.Media.LinearGradientBrush(
                System.Windows.Media.Color.FromArgb(0x00, 0, 0, 0),
                System.Windows.Media.Color.FromArgb(0xD0, 0, 0, 0), 90)
        });
        var heroText = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(16, 0, 16, 14)
        };
        heroText.Children.Add(new TextBlock
        {
            Text = (game.category ?? "").ToUpperInvariant(),
            Foreground = Br("RedRail"), FontSize = 11, FontWeight = FontWeights.Bold
        });
        heroText.Children.Add(new TextBlock
        {
            Text = game.name, Foreground = Brushes.White,
            FontSize = 22, FontWeight = FontWeights.Bold
        });
        hero.Children.Add(heroText);
        stack.Children.Add(hero);

        // Recommended specs from the catalog manifest (if the game has one).
        var specs = game.recommendedSpecs;
        if (specs != null)
        {
            // The format "0.#" drops a zero fraction, so recRamGb 8, minRamGb 3.5 and cpuCores 4
            // give "Recommended: 8 GB RAM (min 3.5 GB) · 4 CPU cores". A zero minimum or core
            // count is left out.
            var specLine = $"Recommended: {specs.recRamGb:0.#} GB RAM";
            if (specs.minRamGb > 0) specLine += $" (min {specs.minRamGb:0.#} GB)";
            if (specs.cpuCores > 0)  specLine += $" · {specs.cpuCores} CPU cores";
            if (!string.IsNullOrWhiteSpace(specs.note)) specLine += $"\n{specs.note}";

            stack.Children.Add(new Border
            {
                Background      = Br("SurfaceRaised"),
                BorderBrush     = Br("Hairline"),
                BorderThickness = new Thickness(1),
                CornerRadius    = new System.Windows.CornerRadius(8),
                Padding         = new Thickness(14, 10, 14, 10),
                Margin          = new Thickness(0, 0, 0, 18),
                Child = new TextBlock
                {
                    Text       = specLine,
                    Style      = St("Muted"),
                    FontSize   = 12,
                    TextWrapping = TextWrapping.Wrap
                }
            });
        }

        // Server name
        stack.Children.Add(new TextBlock { Text = Loc.Current.T("create.name"), Style = St("Eyebrow") });
        stack.Children.Add(nameBox);

        // Install location with Browse button
        stack.Children.Add(new TextBlock { Text = Loc.Current.T("create.installDir"), Style = St("Eyebrow") });
        // The star column lets the path box take all width the auto-sized Browse button does not
        // need.
        var dirGrid = new Grid { Margin = new Thickness(0, 6, 0, 18) };
        dirGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        dirGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(dirBox, 0);
        dirGrid.Children.Add(dirBox);
        var browseBtn = new Button { Content = Loc.Current.T("common.browse"), Style = St("GhostButton"), Margin = new Thickness(10, 0, 0, 0) };
        Grid.SetColumn(browseBtn, 1);
        dirGrid.Children.Add(browseBtn);
        stack.Children.Add(dirGrid);

        browseBtn.Click += (_, _) =>
        {
            var dlg = new Microsoft.Win32.OpenFolderDialog();
            // ShowDialog returns null or false on cancel, which leaves the current path untouched.
            if (dlg.ShowDialog() == true) dirBox.Text = dlg.FolderName;
        };

        // Minecraft-only options
        string? McType()    => game.install?.method == "minecraft" ? (typeBox?.SelectedItem as ComboBoxItem)?.Content?.ToString() : null;
        // A blank or whitespace version yields null, which the field label presents as "latest";
        // the text is trimmed otherwise.
        string? McVersion() => game.install?.method == "minecraft" && !string.IsNullOrWhiteSpace(versionBox?.Text) ? versionBox.Text.Trim() : null;

        if (game.install?.method == "minecraft")
        {
            stack.Children.Add(new TextBlock { Text = "MINECRAFT SERVER TYPE", Style = St("Eyebrow") });
            typeBox = new ComboBox { Style = St("Combo"), Margin = new Thickness(0, 6, 0, 16) };
            // Index 0 makes "vanilla" the default type.
            foreach (var t in new[] { "vanilla", "paper", "fabric", "forge" }) typeBox.Items.Add(new ComboBoxItem { Content = t });
            typeBox.SelectedIndex = 0;
            stack.Children.Add(typeBox);

            stack.Children.Add(new TextBlock { Text = "VERSION (blank = latest)", Style = St("Eyebrow") });
            versionBox = new TextBox { Style = St("Input"), Margin = new Thickness(0, 6, 0, 4) };
            stack.Children.Add(versionBox);
            stack.Children.Add(new TextBlock { Text = "e.g. 1.21.4 · Forge & Fabric need Java on the host.",
                Style = St("Mono"), FontSize = 10.5, Foreground = Br("TextMuted"),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 16) });
        }

        // Buttons (filled in after we have close + onCreated to wire).
        var createBtn = new Button { Content = Loc.Current.T("create.create"), Style = St("PrimaryButton") };
        var importBtn = new Button { Content = Loc.Current.T("create.import"), Style = St("GhostButton"), Margin = new Thickness(10, 0, 0, 0) };
        var btnRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 0) };
        btnRow.Children.Add(createBtn);
        btnRow.Children.Add(importBtn);
        stack.Children.Add(btnRow);

        // Helpful note about importing instead
        stack.Children.Add(new TextBlock
        {
            Text = Loc.Current.T("create.importHint"),
            Style = St("Mono"), FontSize = 11, Foreground = Br("TextMuted"),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0)
        });

        // The modal has to exist before the button handlers are wired, because they call its close
        // action.
        var (_, close) = Modal.Custom(game.name, stack, false);

        createBtn.Click += async (_, _) =>
        {
            // The check runs before the button is disabled, so a missing folder only warns and
            // leaves Create usable.
            if (string.IsNullOrWhiteSpace(dirBox.Text))
            {
                Toast.Show(Loc.Current.T("create.pickFolderFirst"), Toast.Kind.Warning);
                return;
            }
            createBtn.IsEnabled = false;
            try
            {
                var name = string.IsNullOrWhiteSpace(nameBox.Text) ? game.name : nameBox.Text;
                // A null result is turned into an exception so that it goes through the same catch
                // path, which shows a toast and re-enables the button.
                var srv = await AgentService.Current.CreateServerAsync(game.id, name, dirBox.Text!);
                if (srv == null) throw new Exception("create failed");
                // The modal closes before the callback runs; McType and McVersion still read the
                // detached controls' current values.
                close();
                onCreated(srv, McType(), McVersion());
            }
            catch (Exception ex)
            {
                Toast.Show(Loc.Current.T("create.createFailed") + " " + ex.Message, Toast.Kind.Error);
                createBtn.IsEnabled = true;
            }
        };

        // Like Create, Import is disabled while the call is pending and re-enabled only on failure.
        importBtn.Click += async (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(dirBox.Text))
            {
                Toast.Show(Loc.Current.T("create.pickFolderFirst"), Toast.Kind.Warning);
                return;
            }
            importBtn.IsEnabled = false;
            try
            {
                var name = string.IsNullOrWhiteSpace(nameBox.Text) ? game.name : nameBox.Text;
                // Import returns the server together with a list of warnings that do not stop the
                // import.
                var (srv, warnings) = await AgentService.Current.ImportServerAsync(game.id, name, dirBox.Text!);
                if (srv == null) throw new Exception("import failed");
                close();
                // Warnings are joined with "; " into a single toast, shown after the modal closes
                // and before the callback runs.
                if (warnings.Count > 0)
                    Toast.Show(Loc.Current.T("create.importedWithWarnings") + " " + string.Join("; ", warnings), Toast.Kind.Warning);
                // Imported servers get no Minecraft type or version from this dialog.
                onCreated(srv, null, null);
            }
            catch (Exception ex)
            {
                Toast.Show(Loc.Current.T("create.importFailed") + " " + ex.Message, Toast.Kind.Error);
                importBtn.IsEnabled = true;
            }
        };
    }

    /// <summary>
    /// Picks the base path when it is free, otherwise the first -N suffix nothing occupies.
    /// </summary>
    private static string UniqueInstallDir(string basePath, HashSet<string>? taken)
    {
        // A path counts as used when it exists on disk or, with trailing slashes removed, is in
        // the taken set; case handling follows the set's comparer.
        bool IsUsed(string p) => System.IO.Directory.Exists(p) ||
            (taken != null && taken.Contains(p.TrimEnd('\\', '/')));

        if (!IsUsed(basePath)) return basePath;
        // Tries suffixes -2 through -999 in order, for example base "...\mc" existing and
        // "...\mc-2" listed as taken gives "...\mc-3".
        for (var i = 2; i < 1000; i++)
        {
            var candidate = $"{basePath}-{i}";
            if (!IsUsed(candidate)) return candidate;
        }
        // With every numbered suffix used, a second-resolution timestamp suffix is returned
        // without checking it.
        return $"{basePath}-{DateTime.Now:yyyyMMddHHmmss}";
    }

    /// <summary>
    /// Updates the folder box once the server list arrives, if the list shows another
    /// server already sitting on the suggested path. Leaves the box alone if the fetch
    /// fails or the user has typed their own folder by then.
    /// </summary>
    private static async Task RefreshDefaultDirAsync(TextBox dirBox, string basePath, Func<bool> userEdited)
    {
        try
        {
            var servers = await AgentService.Current.GetServersAsync();
            // A null list or a folder the user already typed ends the refresh and keeps the
            // current text.
            if (servers == null || userEdited()) return;

            // Path equality is case-insensitive on Windows, and a trailing slash is not part of a path.
            var taken = new HashSet<string>(
                servers.Where(s => !string.IsNullOrWhiteSpace(s.installDir))
                       .Select(s => s.installDir!.TrimEnd('\\', '/')),
                StringComparer.OrdinalIgnoreCase);
            // Recomputes from the same base, so a path that is free on disk but held by a listed
            // server moves to the next free suffix.
            var dir = UniqueInstallDir(basePath, taken);
            if (!userEdited()) dirBox.Text = dir;
        }
        catch { /* best-effort — the plain default still works */ }
    }
}
