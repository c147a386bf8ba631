/*
 * Shows and edits one server's mods in a scrolling panel built entirely in code. Load fetches the
 * mod-ID list and the per-folder mod files from the agent service, then rebuilds every card from
 * nothing. Uploads and successful deletions call Load again, so the panel follows the server's
 * current state. The _loads counter is the state shared by these reloads, and it ensures only the
 * newest one fills the panel.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TorviLia.Services;
using Microsoft.Win32;

namespace TorviLia.Views;

public class ModsTab : UserControl
{
    private readonly ServerDto _server;
    private readonly StackPanel _root = new();
    /// <summary>Counts the loads started, so a load that a newer one overtook drops its answer.</summary>
    private int _loads;

    /// <summary>
    /// Starts the first load without awaiting it, so the constructor returns at once and the cards
    /// appear when both service calls finish.
    /// </summary>
    public ModsTab(ServerDto server)
    {
        _server = server;
        Content = new ScrollViewer { Content = _root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        _ = Load();
    }

    /// <summary>
    /// Looks up application-wide resources by key and casts them, so every key used below must
    /// exist as a Style or Brush in the application resources.
    /// </summary>
    private Style St(string k) => (Style)Application.Current.FindResource(k);
    private Brush Br(string k) => (Brush)Application.Current.FindResource(k);

    /// <summary>
    /// Clears the panel before the awaits, so an overtaken load leaves nothing behind and simply
    /// returns. The footer note is added only when at least one kind of mod management is
    /// supported.
    /// </summary>
    private async System.Threading.Tasks.Task Load()
    {
        var load = ++_loads;
        _root.Children.Clear();
        var ids = await AgentService.Current.GetModsAsync(_server.id);
        var files = await AgentService.Current.GetModFilesAsync(_server.id);
        // Example: an upload starts load 2 while load 1 is still awaiting; when load 1 resumes,
        // _loads is 2, so it returns and only load 2 builds cards.
        if (load != _loads) return;
        bool idsSupported = ids?.supported == true;
        bool filesSupported = files?.supported == true;

        if (!idsSupported && !filesSupported)
        {
            // With neither list supported, an unofficial flag gets a warning card whose body
            // prefers the service's note over the localized text; otherwise only a short notice is
            // shown.
            if (ids?.unofficial == true)
            {
                var card = new Border { Style = St("Card"), BorderBrush = Br("Warn"), BorderThickness = new Thickness(1) };
                var sp = new StackPanel();
                sp.Children.Add(new TextBlock { Text = Loc.Current.T("mods.unofficialTitle"), Foreground = Br("Text"), FontWeight = FontWeights.SemiBold, FontSize = 14, Margin = new Thickness(0, 0, 0, 8) });
                string body = !string.IsNullOrWhiteSpace(ids.note) ? ids.note : Loc.Current.T("mods.unofficialBody");
                sp.Children.Add(new TextBlock { Text = body, Style = St("Muted"), FontSize = 13, TextWrapping = TextWrapping.Wrap });
                card.Child = sp;
                _root.Children.Add(card);
            }
            else
            {
                _root.Children.Add(new TextBlock { Text = Loc.Current.T("mods.unmanaged"), Style = St("Muted") });
            }
            // Returning here skips the restart footer, since nothing editable is shown.
            return;
        }

        if (idsSupported)
        {
            var idsCard = new Border { Style = St("Card"), Margin = new Thickness(0, 0, 0, 16) };
            var ip = new StackPanel();
            ip.Children.Add(new TextBlock { Text = $"MOD IDS ({ids.provider})", Style = St("Eyebrow") });
            ip.Children.Add(new TextBlock { Text = "One mod ID per line.", Style = St("Muted"), FontSize = 12, Margin = new Thickness(0, 4, 0, 10) });
            var box = new TextBox
            {
                Style = St("Input"), AcceptsReturn = true, TextWrapping = TextWrapping.NoWrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MinHeight = 110, FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                Text = ids.mods is null ? "" : string.Join("\n", ids.mods)
            };
            ip.Children.Add(box);
            var ipBtns = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            var saveBtn = new Button { Content = "Save mod list", Style = St("PrimaryButton"), HorizontalAlignment = HorizontalAlignment.Left };
            saveBtn.Click += async (_, _) =>
            {
                // Splitting on \n and trimming each line also removes a trailing \r from \r\n
                // endings; blank lines are dropped. Example: "123\r\n\r\n 456" saves as ["123",
                // "456"].
                var list = new List<string>();
                foreach (var line in box.Text.Split('\n'))
                    if (!string.IsNullOrWhiteSpace(line)) list.Add(line.Trim());
                // Disabling the button during the call blocks a second save from a double click.
                saveBtn.IsEnabled = false;
                bool ok = await AgentService.Current.SetModsAsync(_server.id, list);
                saveBtn.IsEnabled = true;
                Toast.Show(ok ? "Mods saved · restart to apply" : "Failed to save mods", ok ? Toast.Kind.Success : Toast.Kind.Error);
            };
            ipBtns.Children.Add(saveBtn);
            // The Workshop download button appears only for the steam-workshop provider, compared
            // without regard to case.
            if (string.Equals(ids.provider, "steam-workshop", StringComparison.OrdinalIgnoreCase))
            {
                var dl = new Button { Content = "Download from Workshop", Style = St("GhostButton"), Margin = new Thickness(10, 0, 0, 0) };
                dl.Click += async (_, _) =>
                {
                    dl.IsEnabled = false;
                    bool ok = await AgentService.Current.DownloadModsAsync(_server.id);
                    dl.IsEnabled = true;
                    Toast.Show(ok ? "Workshop download started — watch the console." : "Download failed", ok ? Toast.Kind.Info : Toast.Kind.Error);
                };
                ipBtns.Children.Add(dl);
            }
            ip.Children.Add(ipBtns);
            idsCard.Child = ip;
            _root.Children.Add(idsCard);
        }

        // Each folder key gets its own card; folder is declared inside the loop, so each handler
        // below keeps its own folder name.
        if (filesSupported && files!.folders is not null)
        {
            foreach (var kv in files.folders)
            {
                string folder = kv.Key;
                var card = new Border { Style = St("Card"), Margin = new Thickness(0, 0, 0, 16) };
                var sp = new StackPanel();
                var head = new Grid();
                head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var title = new TextBlock { Text = "/" + folder, Style = St("Eyebrow"), VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(title, 0);
                head.Children.Add(title);
                var uploadBtn = new Button { Content = "+ Upload file", Style = St("GhostButton") };
                Grid.SetColumn(uploadBtn, 1);
                uploadBtn.Click += async (_, _) =>
                {
                    var dlg = new OpenFileDialog { Title = "Upload to " + folder };
                    if (dlg.ShowDialog() == true)
                    {
                        // The button is not re-enabled or relabeled afterwards, because the Load
                        // that follows replaces it with a fresh card.
                        uploadBtn.IsEnabled = false;
                        uploadBtn.Content = "Uploading…";
                        bool ok = await AgentService.Current.UploadModFileAsync(_server.id, folder, dlg.FileName);
                        Toast.Show(ok ? $"Uploaded to {folder}/ · restart to apply" : "Upload failed", ok ? Toast.Kind.Success : Toast.Kind.Error);
                        // Reloads whether or not the upload succeeded, so the list shows what the
                        // server now holds.
                        await Load();
                    }
                };
                head.Children.Add(uploadBtn);
                sp.Children.Add(head);

                // A null file list is treated as empty, which shows the "No files yet." line.
                var list = kv.Value ?? new List<string>();
                if (list.Count == 0)
                {
                    sp.Children.Add(new TextBlock { Text = "No files yet.", Style = St("Muted"), FontSize = 12, Margin = new Thickness(0, 8, 0, 0) });
                }
                foreach (var fname in list)
                {
                    var row = new Border { Background = Br("SurfaceRaised"), CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 7, 10, 7), Margin = new Thickness(0, 6, 0, 0) };
                    var g = new Grid();
                    g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    var name = new TextBlock { Text = fname, Style = St("Mono"), FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center };
                    Grid.SetColumn(name, 0); g.Children.Add(name);
                    var del = new Button { Content = "Delete", Style = St("GhostButton"), Padding = new Thickness(10, 3, 10, 3) };
                    del.Click += async (_, _) =>
                    {
                        // Reloads only when the deletion succeeded; a failure leaves the row in
                        // place and shows no message.
                        if (await AgentService.Current.DeleteModFileAsync(_server.id, folder, fname))
                            await Load();
                    };
                    Grid.SetColumn(del, 1); g.Children.Add(del);
                    row.Child = g;
                    sp.Children.Add(row);
                }
                card.Child = sp;
                _root.Children.Add(card);
            }
        }

        // Added last, below every card, by the load that survived the _loads check.
        _root.Children.Add(new TextBlock { Text = "Changes take effect after a server restart.", Style = St("Muted"), FontSize = 11, Margin = new Thickness(0, 4, 0, 0) });
    }
}
