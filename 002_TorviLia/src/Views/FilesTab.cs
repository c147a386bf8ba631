/*
 * Browses one server's files through AgentService, one folder at a time, with breadcrumbs, a
 * refresh button and a new-folder button. The field _path holds the current folder as a '/'-joined
 * relative path, where "" is the root. Load is the single place that navigates: it sets _path,
 * rebuilds the breadcrumbs and clears the list, then fills the list with one row per entry. Row
 * clicks, breadcrumbs, the up row, refresh, delete and folder creation all end in Load. Opening a
 * file edits its text in a modal, and saving writes the whole text back.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TorviLia.Services;

namespace TorviLia.Views;

/// <summary>Per-server file manager.</summary>
public class FilesTab : UserControl
{
    /// <summary>
    /// Supplies the server id for every agent call and the display name for the root breadcrumb.
    /// </summary>
    private readonly ServerDto _server;
    /// <summary>
    /// Holds the rows of the current folder; Load clears it and ShowError appends to it.
    /// </summary>
    private readonly StackPanel _list = new();
    private readonly StackPanel _crumbs = new() { Orientation = Orientation.Horizontal };
    /// <summary>
    /// Current folder, relative to the server root, with segments separated by '/'; "" means the
    /// root.
    /// </summary>
    private string _path = "";
    /// <summary>Counts the loads started, so a load that a newer one overtook drops its answer.</summary>
    private int _loads;

    public FilesTab(ServerDto server)
    {
        _server = server;
        Build();
        // The returned task is discarded, so the first listing fills in after the constructor
        // returns.
        _ = Load("");
    }

    /// <summary>
    /// Looks resources up by key in the application resources; FindResource throws if the key is
    /// absent.
    /// </summary>
    private Style St(string k) => (Style)Application.Current.FindResource(k);
    private Brush Br(string k) => (Brush)Application.Current.FindResource(k);

    /// <summary>
    /// Lays out a two-row grid: an auto-height toolbar with scrolling breadcrumbs on the left and
    /// the actions on the right, then a star-height scrolling list.
    /// </summary>
    private void Build()
    {
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var toolbar = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var crumbScroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = _crumbs,
        };
        Grid.SetColumn(crumbScroll, 0);
        toolbar.Children.Add(crumbScroll);

        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        var newFolder = new Button { Content = "New folder", Style = St("GhostButton"), Padding = new Thickness(12, 6, 12, 6), FontSize = 12, Margin = new Thickness(8, 0, 0, 0) };
        newFolder.Click += async (_, _) => await NewFolder();
        var refresh = new Button { Content = "Refresh", Style = St("GhostButton"), Padding = new Thickness(12, 6, 12, 6), FontSize = 12, Margin = new Thickness(8, 0, 0, 0) };
        // Reloads whatever folder _path holds when the button is clicked.
        refresh.Click += async (_, _) => await Load(_path);
        actions.Children.Add(newFolder);
        actions.Children.Add(refresh);
        Grid.SetColumn(actions, 1);
        toolbar.Children.Add(actions);
        Grid.SetRow(toolbar, 0);
        grid.Children.Add(toolbar);

        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        scroll.Content = _list;
        Grid.SetRow(scroll, 1);
        grid.Children.Add(scroll);

        Content = grid;
    }

    private async System.Threading.Tasks.Task Load(string path)
    {
        // Example: Load("a") takes number 1 and a quick Load("b") takes number 2. When the answer
        // for "a" arrives, 1 != 2, so it is dropped and the rows for "b" are not mixed with it.
        var load = ++_loads;
        // Set before the await, so the breadcrumbs, refresh and new-folder paths follow the latest
        // request even while it is loading.
        _path = path;
        _list.Children.Clear();
        // Must follow the assignment above, because BuildCrumbs reads _path.
        BuildCrumbs();
        FileListResult? listing;
        try { listing = await AgentService.Current.ListFilesAsync(_server.id, path); }
        catch (Exception ex)
        {
            if (load != _loads) return;
            // A message containing "404" is read as an agent without the file endpoints and
            // replaced with an update hint; any other message is shown as is.
            var msg = ex.Message.Contains("404")
                ? "File manager needs the latest agent. Update the agent (rebuild/redeploy) to use this feature."
                : ex.Message;
            ShowError(msg);
            return;
        }
        if (load != _loads) return;
        if (listing is null) { ShowError("Could not load files."); return; }

        // Any folder below the root gets an up row that loads ParentOf(path).
        if (path.Length > 0)
        {
            var up = RowButton("⮌  ..", ghost: true, () => _ = Load(ParentOf(path)));
            _list.Children.Add(up);
        }
        // The hint appears only for an empty root; an empty subfolder shows just the up row.
        if (listing.entries.Length == 0 && path.Length == 0)
        {
            _list.Children.Add(new TextBlock
            {
                Text = "This server has no files yet. Install it first.",
                Style = St("Muted"),
                FontSize = 13,
                Margin = new Thickness(0, 8, 0, 0),
            });
            return;
        }
        foreach (var e in listing.entries) _list.Children.Add(FileRow(e));
    }

    /// <summary>
    /// Example: for "world/region" it adds the root button, " / ", a "world" button loading
    /// "world", " / ", and a "region" button loading "world/region". Empty segments from leading,
    /// trailing or doubled slashes are skipped.
    /// </summary>
    private void BuildCrumbs()
    {
        _crumbs.Children.Clear();
        var root = new Button { Content = _server.displayName, Style = St("GhostButton"), Padding = new Thickness(8, 4, 8, 4), FontSize = 12 };
        root.Click += async (_, _) => await Load("");
        _crumbs.Children.Add(root);
        if (string.IsNullOrEmpty(_path)) return;
        var acc = "";
        foreach (var part in _path.Split('/'))
        {
            if (part.Length == 0) continue;
            acc = acc.Length == 0 ? part : $"{acc}/{part}";
            _crumbs.Children.Add(new TextBlock { Text = " / ", Foreground = Br("TextFaint"), VerticalAlignment = VerticalAlignment.Center });
            // acc keeps changing as the loop runs, so each button captures its own copy; without
            // it every crumb would load the last path.
            var target = acc;
            var b = new Button { Content = part, Style = St("GhostButton"), Padding = new Thickness(8, 4, 8, 4), FontSize = 12 };
            b.Click += async (_, _) => await Load(target);
            _crumbs.Children.Add(b);
        }
    }

    /// <summary>
    /// Builds a clickable card for one entry with four columns: kind icon, trimmed name, size
    /// (files only) and delete button. Navigation and agent calls use e.path, and the display uses
    /// e.name.
    /// </summary>
    private UIElement FileRow(FileEntryDto e)
    {
        var card = new Border
        {
            Background = Br("SurfaceRaised"),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 0, 8, 0),
            Margin = new Thickness(0, 0, 0, 5),
            Height = 48,
            BorderBrush = Br("Hairline"),
            BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand,
        };
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Kind icon: a folder for dirs, a document for files.
        var icon = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse(e.isDir
                ? "M3 5.5A1.5 1.5 0 0 1 4.5 4h3.8l1.5 1.6h6.7A1.5 1.5 0 0 1 18 7.1v8.4A1.5 1.5 0 0 1 16.5 17h-12A1.5 1.5 0 0 1 3 15.5z"
                : "M5 3.5A1.5 1.5 0 0 1 6.5 2h5.6L16 5.9v10.6A1.5 1.5 0 0 1 14.5 18h-8A1.5 1.5 0 0 1 5 16.5z"),
            Fill = e.isDir ? Br("LanrolorRed") : Br("TextMuted"),
            Width = 20,
            Height = 20,
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 13, 0),
        };
        Grid.SetColumn(icon, 0);
        grid.Children.Add(icon);

        var name = new TextBlock
        {
            Text = e.name,
            Foreground = Br("Text"),
            FontSize = 13.5,
            FontWeight = e.isDir ? System.Windows.FontWeights.Medium : System.Windows.FontWeights.Normal,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Grid.SetColumn(name, 1);
        grid.Children.Add(name);

        if (!e.isDir)
        {
            var size = new TextBlock
            {
                Text = FilesTab.HumanSize(e.size),
                Foreground = Br("TextFaint"),
                FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 8, 0),
            };
            Grid.SetColumn(size, 2);
            grid.Children.Add(size);
        }

        // Hidden by Opacity rather than Visibility, so it keeps its width and the row does not
        // shift when hover reveals it.
        var del = new Button
        {
            Content = "✕",
            Style = St("GhostButton"),
            Padding = new Thickness(9, 4, 9, 4),
            FontSize = 11.5,
            VerticalAlignment = VerticalAlignment.Center,
            Opacity = 0,
            Margin = new Thickness(4, 0, 0, 0),
        };
        // After the user confirms, the entry is deleted and the folder in _path at that moment is
        // reloaded. A failure only shows a toast and leaves the list as it was.
        del.Click += (_, _) => Modal.Confirm(
            "Delete",
            e.isDir ? $"Delete \"{e.name}\"? This removes the folder and everything in it." : $"Delete \"{e.name}\"?",
            "Delete", "Cancel",
            async () =>
            {
                try { await AgentService.Current.DeleteFileAsync(_server.id, e.path); await Load(_path); }
                catch (Exception ex) { Toast.Show("Delete failed: " + ex.Message, Toast.Kind.Error); }
            },
            critical: true);
        Grid.SetColumn(del, 3);
        grid.Children.Add(del);
        card.Child = grid;

        // A folder opens in place by loading its path, and a file goes to the editor.
        card.MouseLeftButtonUp += async (_, _) =>
        {
            if (e.isDir) await Load(e.path);
            else await OpenFile(e);
        };
        card.MouseEnter += (_, _) => { card.Background = Br("Surface"); card.BorderBrush = Br("LanrolorRed"); del.Opacity = 1; };
        card.MouseLeave += (_, _) => { card.Background = Br("SurfaceRaised"); card.BorderBrush = Br("Hairline"); del.Opacity = 0; };
        return card;
    }

    private async System.Threading.Tasks.Task OpenFile(FileEntryDto e)
    {
        // The limit is 2 * 1024 * 1024 = 2,097,152 bytes, and the test is strict, so a file of
        // exactly that size still opens.
        if (e.size > 2 * 1024 * 1024)
        {
            Toast.Show("File is too large to edit in the browser (over 2 MB).", Toast.Kind.Warning);
            return;
        }
        string text;
        try { text = await AgentService.Current.ReadFileAsync(_server.id, e.path); }
        catch (Exception ex) { Toast.Show("Could not read file: " + ex.Message, Toast.Kind.Error); return; }

        var editor = new TextBox
        {
            Text = text,
            AcceptsReturn = true,
            AcceptsTab = true,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            FontFamily = (FontFamily)FindResource("MonoFont"),
            FontSize = 12.5,
            Height = 420,
            Width = 640,
            TextWrapping = TextWrapping.NoWrap,
            Background = Br("Surface"),
            Foreground = Br("Text"),
            BorderBrush = Br("Hairline"),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(12),
        };
        var panel = new StackPanel();
        panel.Children.Add(editor);
        var btns = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
        var cancel = new Button { Content = "Close", Style = St("GhostButton"), Margin = new Thickness(0, 0, 10, 0) };
        var save = new Button { Content = "Save", Style = St("PrimaryButton") };
        btns.Children.Add(cancel);
        btns.Children.Add(save);
        panel.Children.Add(btns);

        // Modal.Custom's second tuple element closes the dialog; both buttons use it.
        var (_, close) = Modal.Custom(e.name, panel);
        // Closes without writing, so unsaved edits are dropped.
        cancel.Click += (_, _) => close();
        // The dialog closes only after a successful write; on failure it stays open with the edits
        // intact.
        save.Click += async (_, _) =>
        {
            try
            {
                await AgentService.Current.WriteFileAsync(_server.id, e.path, editor.Text);
                Toast.Show("Saved", Toast.Kind.Success);
                close();
            }
            catch (Exception ex) { Toast.Show("Save failed: " + ex.Message, Toast.Kind.Error); }
        };
    }

    /// <summary>
    /// Returns as soon as the dialog is shown. The folder is created later in the Create handler,
    /// from the name joined to _path as it is at that click.
    /// </summary>
    private async System.Threading.Tasks.Task NewFolder()
    {
        var input = new TextBox { Style = St("Input"), MinWidth = 320 };
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = "Folder name", Style = St("Muted"), FontSize = 12, Margin = new Thickness(0, 0, 0, 8) });
        panel.Children.Add(input);
        var btns = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
        var cancel = new Button { Content = "Cancel", Style = St("GhostButton"), Margin = new Thickness(0, 0, 10, 0) };
        var create = new Button { Content = "Create", Style = St("PrimaryButton") };
        btns.Children.Add(cancel);
        btns.Children.Add(create);
        panel.Children.Add(btns);

        var (_, close) = Modal.Custom("New folder", panel);
        cancel.Click += (_, _) => close();
        create.Click += async (_, _) =>
        {
            var name = input.Text.Trim();
            // A blank or whitespace-only name just closes the dialog without calling the agent.
            if (name.Length == 0) { close(); return; }
            var path = _path.Length == 0 ? name : $"{_path}/{name}";
            // On success the dialog closes and the current folder reloads. On failure a toast
            // appears and the dialog stays open for another try.
            try { await AgentService.Current.MkdirAsync(_server.id, path); close(); await Load(_path); }
            catch (Exception ex) { Toast.Show("Create failed: " + ex.Message, Toast.Kind.Error); }
        };
        await System.Threading.Tasks.Task.CompletedTask;
    }

    /// <summary>
    /// Load clears the list before it awaits and returns right after this call, so the message is
    /// the only row shown.
    /// </summary>
    private void ShowError(string msg) => _list.Children.Add(new TextBlock
    {
        Text = msg,
        Style = St("Muted"),
        FontSize = 13,
        Margin = new Thickness(0, 8, 0, 0),
    });

    private Button RowButton(string text, bool ghost, Action onClick)
    {
        var b = new Button
        {
            Content = text,
            Style = St("GhostButton"),
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 6),
            Padding = new Thickness(12, 8, 12, 8),
        };
        b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>
    /// Example: "a/b/c" gives "a/b", and "a" (no slash) gives the root "".
    /// </summary>
    private static string ParentOf(string path)
    {
        var i = path.LastIndexOf('/');
        return i >= 0 ? path[..i] : "";
    }

    /// <summary>
    /// Each unit is 1024 of the one before, with one decimal place: 1023 gives "1023 B", 1536 gives
    /// "1.5 KB", and 5,242,880 gives "5.0 MB".
    /// </summary>
    private static string HumanSize(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:0.0} KB";
        if (bytes < 1024L * 1024 * 1024) return $"{bytes / 1024.0 / 1024.0:0.0} MB";
        return $"{bytes / 1024.0 / 1024.0 / 1024.0:0.0} GB";
    }
}
