/*
 * Shows the agent's servers as clickable cards, with a live machine telemetry strip above them,
 * and keeps both current on a five-second timer. Load fetches servers and game icons and builds
 * cards, wrapping servers that share a cluster id in a cluster card. Each card stores its status
 * widgets in _statusWidgets by server id, so RefreshServerStates can restyle cards in place and
 * call Load again only when the set of ids changes. A load counter makes an overtaken Load drop
 * its result, and the timer stops when the control is unloaded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TorviLia.Services;

namespace TorviLia.Views;

public class ServersView : UserControl
{
    /// <summary>
    /// Called with a card's server when the card body is clicked; this control does not navigate to
    /// the server page itself.
    /// </summary>
    private readonly Action<ServerDto> _open;
    /// <summary>
    /// Holds the cards, the cluster wrappers or the empty-state card; Build puts it in the scroll
    /// viewer and Load clears and refills it.
    /// </summary>
    private readonly StackPanel _list = new();
    /// <summary>
    /// Stays collapsed until RefreshTelemetry gets usable metrics, and collapses again whenever a
    /// poll returns none.
    /// </summary>
    private readonly Border _telemetryBar = new();
    /// <summary>
    /// Each tick refreshes telemetry first and server states second; the constructor starts it and
    /// Unloaded stops it.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _sysTimer = new()
        { Interval = TimeSpan.FromSeconds(5) };

    // Fetched once, keyed by game id — used to show each server's game art.
    private Dictionary<string, string?> _gameIcons = new();

    // Lightweight per-poll status refresh: keep references to the status
    // widgets of every rendered card, keyed by server id, so we can update
    // them in-place instead of rebuilding the whole list (which would nuke
    // hover states / flicker every 5s).
    private readonly Dictionary<string, ServerStatusWidgets> _statusWidgets = new();
    /// <summary>Counts the loads started, so a load that a newer one overtook drops its answer.</summary>
    private int _loads;

    /// <summary>
    /// GameName is kept because the status line is rebuilt from it on each poll, and only the text
    /// after the separator changes.
    /// </summary>
    private sealed class ServerStatusWidgets
    {
        public System.Windows.Shapes.Ellipse Dot = null!;
        public TextBlock Text = null!;
        public Button Action = null!;
        public string GameName = "";
    }

    /// <summary>
    /// Build must run before Load and RefreshTelemetry, because they fill _list and _telemetryBar
    /// after Build has placed them in the layout. Load and RefreshTelemetry are started here
    /// without being awaited, so the constructor returns before any data arrives.
    /// </summary>
    public ServersView(Action<ServerDto> open)
    {
        _open = open;
        Build();
        Load();
        _sysTimer.Tick += async (_, _) => { await RefreshTelemetry(); await RefreshServerStates(); };
        _sysTimer.Start();
        // Fills the bar straight away, so it is not blank for the first five seconds.
        _ = RefreshTelemetry();
        Unloaded += (_, _) => _sysTimer.Stop();
    }

    /// <summary>
    /// Looks up a brush in the application's resources by key, so theme colours come from shared
    /// resources.
    /// </summary>
    private Brush Br(string k) => (Brush)Application.Current.FindResource(k);

    private async Task RefreshTelemetry()
    {
        var metrics = await AgentService.Current.GetSystemMetricsAsync();
        // A total memory of zero or below is treated like missing metrics, which also keeps the
        // percentage below from dividing by zero.
        if (metrics == null || metrics.memTotalMb <= 0)
        { _telemetryBar.Visibility = Visibility.Collapsed; return; }

        _telemetryBar.Visibility = Visibility.Visible;
        double memPct = metrics.memTotalMb > 0 ? (metrics.memUsedMb / metrics.memTotalMb * 100) : 0;
        var up = metrics.uptimeSec;
        // Picks the two largest units. If uptimeSec is integral, 7500 gives "2h 5m" (7500 / 3600 =
        // 2, then 300 / 60 = 5), and 90000 gives "1d 1h".
        string uptime = up < 3600 ? $"{up / 60}m" :
                        up < 86400 ? $"{up / 3600}h {(up % 3600) / 60}m" : $"{up / 86400}d {(up % 86400) / 3600}h";

        // A new panel is built on every poll and replaces the old child, so no old values remain.
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        // Adds one column made of a small faint label over a large value, with 28 of right margin
        // between columns.
        void T(string label, string val)
        {
            var col = new StackPanel { Margin = new Thickness(0, 0, 28, 0) };
            col.Children.Add(new TextBlock { Text = label, Foreground = Br("TextFaint"), FontSize = 10.5, FontWeight = FontWeights.SemiBold });
            col.Children.Add(new TextBlock { Text = val, Foreground = Br("Text"), FontSize = 15, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 2, 0, 0) });
            panel.Children.Add(col);
        }
        T("CPU", $"{metrics.cpuPct:0.0}%");
        // The megabyte figures are divided by 1024 to show gigabytes, for example 8192/16384 MB
        // shows "(8.0/16.0 GB)".
        T("RAM", $"{memPct:0}%  ({metrics.memUsedMb / 1024:0.0}/{metrics.memTotalMb / 1024:0.0} GB)");
        T("UPTIME", uptime);
        T("↓ DOWN", FormatNet(metrics.netRxKbs));
        T("↑ UP", FormatNet(metrics.netTxKbs));

        _telemetryBar.Child = panel;
    }

    /// <summary>
    /// Polls the server list and updates each card's dot/text/button in
    /// place. If the SET of server ids changes (added/removed) we fall back
    /// to a full Load().
    /// </summary>
    private async Task RefreshServerStates()
    {
        try
        {
            var servers = await AgentService.Current.GetServersAsync();
            // A null answer leaves every card as it is until the next poll.
            if (servers is null) return;

            var ids = new HashSet<string>(servers.Select(s => s.id));
            // SetEquals ignores order, so Load runs only when a server is added or removed. When
            // both sets are empty, as on the empty-state screen, the comparison matches and the
            // loop below does nothing.
            if (!ids.SetEquals(_statusWidgets.Keys))
            {
                await Load();
                return;
            }

            foreach (var s in servers)
            {
                // Skips a server that has no registered widgets.
                if (!_statusWidgets.TryGetValue(s.id, out var w)) continue;
                // Uses the same order as ServerCard, so a card looks the same after a refresh as
                // after a rebuild: installing, then not installed, then the state brush.
                w.Dot.Fill = s.installing ? (Brush)Application.Current.FindResource("Warn")
                           : !s.installed ? (Brush)Application.Current.FindResource("TextFaint")
                           : StateBrush(s.state);
                string status = s.installing ? Loc.Current.T("server.installing")
                              : !s.installed ? Loc.Current.T("server.notInstalled")
                              : Loc.Current.T("state." + s.state);
                string expected = w.GameName + "  ·  " + status;
                // The text is set only when it differs, so an unchanged card is not laid out
                // again.
                if (w.Text.Text != expected) w.Text.Text = expected;
                bool running = s.state == "running";
                string expectedContent = running ? Loc.Current.T("server.stop") : Loc.Current.T("server.start");
                // The label says which action the button sends, so label and style are swapped
                // together only when the running state has changed.
                if ((string)w.Action.Content! != expectedContent)
                {
                    w.Action.Content = expectedContent;
                    w.Action.Style = (Style)Application.Current.FindResource(running ? "DangerButton" : "GhostButton");
                }
                // A server that is not installed keeps its button disabled, whatever its state.
                if (w.Action.IsEnabled != s.installed) w.Action.IsEnabled = s.installed;
            }
        }
        catch { /* swallow — status poll is best-effort */ }
    }

    // ---------- static layout ----------

    private void Build()
    {
        // Three rows: the header and telemetry bar take their natural height, and the list row
        // takes the rest.
        var grid = new Grid { Margin = new Thickness(36, 28, 36, 28) };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        // Header
        var header = new Grid();
        var title = new TextBlock { Text = Loc.Current.T("nav.servers"), Style = (Style)Application.Current.FindResource("DisplayXL") };
        header.Children.Add(title);
        // The add button shares the title's grid cell and is aligned to the right, so both sit on
        // one line.
        var add = new Button { Content = "+  " + Loc.Current.T("servers.add"), Style = (Style)Application.Current.FindResource("PrimaryButton"), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        add.Click += (_, _) => OpenLibrary();
        header.Children.Add(add);
        Grid.SetRow(header, 0);
        grid.Children.Add(header);

        // Telemetry bar
        _telemetryBar.Background = Br("SurfaceRaised");
        _telemetryBar.BorderBrush = Br("Hairline");
        _telemetryBar.BorderThickness = new Thickness(1);
        _telemetryBar.CornerRadius = new CornerRadius(12);
        _telemetryBar.Padding = new Thickness(18, 12, 18, 12);
        _telemetryBar.Margin = new Thickness(0, 20, 0, 0);
        _telemetryBar.Visibility = Visibility.Collapsed;
        Grid.SetRow(_telemetryBar, 1);
        grid.Children.Add(_telemetryBar);

        // List
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 24, 0, 0), Content = _list };
        Grid.SetRow(scroll, 2);
        grid.Children.Add(scroll);

        Content = grid;
    }

    private async Task Load()
    {
        // Takes a number for this load. Any later Load raises _loads, so the checks after each
        // await find this load overtaken and stop.
        var load = ++_loads;
        // The old cards and their widget references are dropped before the await, so the list
        // stays empty while the request runs.
        _list.Children.Clear();
        _statusWidgets.Clear();
        var servers = await AgentService.Current.GetServersAsync();
        if (load != _loads) return;

        if (servers == null || servers.Count == 0)
        {
            _list.Children.Add(EmptyState());
            return;
        }

        // Pull per-game icons lazily (cached after the first call so the
        // screen's reload doesn't refetch).
        if (_gameIcons.Count == 0)
        {
            try
            {
                var games = await AgentService.Current.GetGamesAsync();
                if (games != null)
                    foreach (var (k, v) in games)
                    {
                        // A game without its own id is stored under its dictionary key. Games with
                        // a blank icon are left out, so their cards keep the plain background.
                        var id = v.id ?? k;
                        if (!string.IsNullOrWhiteSpace(v.icon)) _gameIcons[id] = v.icon;
                    }
            }
            catch { /* icons are a nice-to-have — never block the list */ }
            // The icon fetch is a second await, so the load may have been overtaken here as well.
            if (load != _loads) return;
        }

        // Cluster support — group servers by clusterId.
        // Clusters with 2+ members render as a wrapper card containing nested
        // server cards; everything else (ungrouped or single-member clusters)
        // renders as a standard card.
        var clusterGroups = new Dictionary<string, List<ServerDto>>();
        var ungrouped = new List<ServerDto>();
        // For example, with A and C in cluster c1, B with no cluster and D alone in c2, the list
        // shows the c1 wrapper holding A and C, then B, then D. Cluster wrappers come first, and
        // servers from one-member clusters are added after the unclustered ones.
        foreach (var s in servers)
        {
            if (!string.IsNullOrWhiteSpace(s.clusterId))
            {
                if (!clusterGroups.TryGetValue(s.clusterId, out var bucket))
                {
                    bucket = new List<ServerDto>();
                    clusterGroups[s.clusterId] = bucket;
                }
                bucket.Add(s);
            }
            else ungrouped.Add(s);
        }
        foreach (var kv in clusterGroups)
        {
            if (kv.Value.Count >= 2)
                _list.Children.Add(ClusterGroup(kv.Key, kv.Value));
            else
                ungrouped.AddRange(kv.Value);
        }
        foreach (var server in ungrouped)
            _list.Children.Add(ServerCard(server));
    }

    /// <summary>
    /// Wrapper card for a cluster: header strip with the cluster name + online
    /// counter, then the member server cards nested inside with an indentation
    /// rail.
    /// </summary>
    private UIElement ClusterGroup(string clusterId, List<ServerDto> members)
    {
        // The wrapper uses the same raised surface as the telemetry bar, with a larger corner
        // radius and a gap below it.
        var wrap = new Border
        {
            Background = Br("SurfaceRaised"),
            BorderBrush = Br("Hairline"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(18, 16, 18, 18),
            Margin = new Thickness(0, 0, 0, 16),
        };
        var stack = new StackPanel();

        // Header — small "CLUSTER" tag + bold id, online count pill.
        var header = new Grid { Margin = new Thickness(0, 0, 0, 14) };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var iconBorder = new Border
        {
            Width = 34, Height = 34, CornerRadius = new CornerRadius(9),
            Background = Br("LanrolorRedDeep"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0),
        };
        iconBorder.Child = new TextBlock
        {
            Text = "⬡", FontSize = 17, Foreground = Br("LanrolorRed"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(iconBorder, 0);
        header.Children.Add(iconBorder);

        var titleStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        titleStack.Children.Add(new TextBlock { Text = Loc.Current.T("cluster.label").ToUpperInvariant(), Foreground = Br("LanrolorRed"), FontSize = 10.5, FontWeight = FontWeights.Bold });
        // The cluster id is shown as the name and is cut off with an ellipsis when the title
        // column is too narrow.
        titleStack.Children.Add(new TextBlock { Text = clusterId, Foreground = Br("Text"), FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 1, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis });
        Grid.SetColumn(titleStack, 1);
        header.Children.Add(titleStack);

        // Only the exact state "running" counts, so starting or crashed members are counted as
        // offline. Two running out of three gives "2/3" followed by the translated word.
        var running = members.FindAll(m => m.state == "running").Count;
        var onlinePill = new Border
        {
            CornerRadius = new CornerRadius(20),
            Background = Br("Surface"),
            Padding = new Thickness(11, 5, 11, 5),
            VerticalAlignment = VerticalAlignment.Center,
            BorderBrush = Br("Hairline"), BorderThickness = new Thickness(1),
        };
        // This counter is built only by Load; RefreshServerStates does not update it.
        onlinePill.Child = new TextBlock
        {
            Text = $"{running}/{members.Count} {Loc.Current.T("cluster.online")}",
            Foreground = Br("TextMuted"),
            FontSize = 11.5,
            FontWeight = FontWeights.Medium,
        };
        Grid.SetColumn(onlinePill, 2);
        header.Children.Add(onlinePill);
        stack.Children.Add(header);

        // Nested members. A subtle vertical accent rail on the left marks
        // them as "these belong to the cluster wrapper above".
        var membersGrid = new Grid();
        membersGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        membersGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // The rail is two pixels wide in the first column, with 16 of margin on its right as the
        // indent for the nested cards.
        var rail = new Border
        {
            Width = 2, Background = Br("LanrolorRedDeep"),
            CornerRadius = new CornerRadius(1), Margin = new Thickness(4, 4, 16, 4),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        Grid.SetColumn(rail, 0);
        membersGrid.Children.Add(rail);

        var membersStack = new StackPanel();
        // ServerCard registers each member in _statusWidgets, so the cards inside a cluster update
        // in place like the other cards.
        for (int i = 0; i < members.Count; i++)
        {
            var card = ServerCard(members[i]);
            // This margin replaces the card's own bottom margin of 14, so members are spaced by 8
            // above every card except the first.
            if (card is FrameworkElement fe)
                fe.Margin = new Thickness(0, i == 0 ? 0 : 8, 0, 0);
            membersStack.Children.Add(card);
        }
        Grid.SetColumn(membersStack, 1);
        membersGrid.Children.Add(membersStack);

        stack.Children.Add(membersGrid);
        wrap.Child = stack;
        return wrap;
    }

    /// <summary>
    /// Shown in place of the list when the agent returns null or no servers, with the same add
    /// action as the header button.
    /// </summary>
    private UIElement EmptyState()
    {
        var card = new Border { Style = (Style)Application.Current.FindResource("Card"), Padding = new Thickness(48), Margin = new Thickness(0, 40, 0, 0) };
        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        stack.Children.Add(new TextBlock { Text = Loc.Current.T("servers.empty.title"), Style = (Style)Application.Current.FindResource("H1"), HorizontalAlignment = HorizontalAlignment.Center });
        stack.Children.Add(new TextBlock { Text = Loc.Current.T("servers.empty.body"), Style = (Style)Application.Current.FindResource("Muted"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 20) });
        var b = new Button { Content = "+  " + Loc.Current.T("servers.add"), Style = (Style)Application.Current.FindResource("PrimaryButton"), HorizontalAlignment = HorizontalAlignment.Center };
        b.Click += (_, _) => OpenLibrary();
        stack.Children.Add(b);
        card.Child = stack;
        return card;
    }

    /// <summary>
    /// Builds one clickable card with three columns: game art, name and status, and a start/stop
    /// button. It also records the card's status widgets for later in-place updates.
    /// </summary>
    private UIElement ServerCard(ServerDto s)
    {
        var card = new Border { Style = (Style)Application.Current.FindResource("Card"), Margin = new Thickness(0, 0, 0, 14), Cursor = Cursors.Hand };
        card.MouseLeftButtonUp += (_, _) => _open(s);

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var icon = new Border { Width = 92, Height = 52, CornerRadius = new CornerRadius(8), Margin = new Thickness(0, 0, 16, 0), VerticalAlignment = VerticalAlignment.Center, Background = Br("SurfaceRaised"), ClipToBounds = true };
        // The art is found by gameId in the icon map. With no entry, the card keeps the
        // SurfaceRaised background.
        if (_gameIcons.TryGetValue(s.gameId, out var iconUrl) && !string.IsNullOrWhiteSpace(iconUrl))
        {
            try
            {
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                bmp.BeginInit();
                // A relative or malformed address throws here, and the catch below leaves the
                // fallback background in place.
                bmp.UriSource = new Uri(iconUrl, UriKind.Absolute);
                // OnLoad reads the whole image when the bitmap is created.
                bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bmp.EndInit();
                icon.Background = new ImageBrush(bmp) { Stretch = Stretch.UniformToFill };
            }
            catch { /* leave dark fallback if the image can't load */ }
        }
        Grid.SetColumn(icon, 0);
        grid.Children.Add(icon);

        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        info.Children.Add(new TextBlock { Text = s.displayName, Style = (Style)Application.Current.FindResource("H2") });
        var sub = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        var dot = new System.Windows.Shapes.Ellipse
        {
            Width = 8,
            Height = 8,
            Fill = s.installing ? (Brush)Application.Current.FindResource("Warn")
                 : !s.installed ? (Brush)Application.Current.FindResource("TextFaint")
                 : StateBrush(s.state),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 7, 0)
        };
        sub.Children.Add(dot);
        string status = s.installing ? Loc.Current.T("server.installing")
                      : !s.installed ? Loc.Current.T("server.notInstalled")
                      : Loc.Current.T("state." + s.state);
        var subText = new TextBlock
        {
            Text = $"{s.gameName}  ·  {status}",
            Style = (Style)Application.Current.FindResource("Muted"),
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        sub.Children.Add(subText);
        info.Children.Add(sub);
        Grid.SetColumn(info, 1);
        grid.Children.Add(info);

        // The first style and label come from the state at build time, and the button is disabled
        // for a server that is not installed.
        var action = new Button { Style = (Style)Application.Current.FindResource(s.state == "running" ? "DangerButton" : "GhostButton"), Content = s.state == "running" ? Loc.Current.T("server.stop") : Loc.Current.T("server.start"), VerticalAlignment = VerticalAlignment.Center, IsEnabled = s.installed };
        action.Click += async (_, e) =>
        {
            // Marks the Click event as handled before the asynchronous agent call.
            e.Handled = true;
            // The action follows the label the button shows now, which RefreshServerStates keeps
            // in step with the server's state, not the state captured when the card was built.
            await AgentService.Current.ActionAsync(s.id, (string)action.Content == Loc.Current.T("server.stop") ? "stop" : "start");
            // Waits 600 ms after the action call returns before polling the new status.
            await Task.Delay(600);
            // Soft status poll instead of a full rebuild — this is the
            // smoother "click Start → row updates" path.
            await RefreshServerStates();
        };
        Grid.SetColumn(action, 2);
        grid.Children.Add(action);

        // Registered by id, so a second card for the same id replaces the entry for the first.
        _statusWidgets[s.id] = new ServerStatusWidgets
        {
            Dot = dot,
            Text = subText,
            Action = action,
            GameName = s.gameName,
        };

        card.Child = grid;
        return card;
    }

    /// <summary>
    /// Maps a state name to a theme brush. Any state not listed, including null, gets the faint
    /// text brush.
    /// </summary>
    private Brush StateBrush(string state) => state switch
    {
        "running" => (Brush)Application.Current.FindResource("Online"),
        "starting" or "stopping" => (Brush)Application.Current.FindResource("Warn"),
        "crashed" => (Brush)Application.Current.FindResource("Crash"),
        _ => (Brush)Application.Current.FindResource("TextFaint"),
    };

    /// <summary>
    /// Opens a new library view through the app's navigation, from both the header and the
    /// empty-state button.
    /// </summary>
    private void OpenLibrary() => Nav.Show(new LibraryView());

    /// <summary>
    /// Takes kilobytes per second and switches to megabytes at 1024: 2048 gives "2.00 MB/s" and 512
    /// gives "512.0 KB/s".
    /// </summary>
    internal static string FormatNet(double k) => k >= 1024 ? $"{k / 1024:0.00} MB/s" : $"{k:0.0} KB/s";
}
