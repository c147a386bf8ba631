using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TorviLia.Services;

namespace TorviLia.Views;

/// <summary>One server: header with its controls and install, a tab bar, and the picked tab.</summary>
public class ServerDetailView : UserControl
{
    private static readonly string[] Tabs =
        { "console", "players", "metrics", "mods", "backups", "files", "schedule", "config", "settings" };

    private ServerDto _server;
    private readonly Action _back;
    private readonly TextBlock _title = new(), _status = new(), _stage = new(), _line = new();
    private readonly Button _startStop = new(), _restart = new(), _install = new();
    private readonly ProgressBar _bar = new() { Height = 6, Maximum = 100, Margin = new Thickness(0, 12, 0, 6) };
    private readonly StackPanel _progress = new() { Visibility = Visibility.Collapsed };
    private readonly WrapPanel _tabBar = new() { Margin = new Thickness(0, 20, 0, 8) };
    private readonly ContentControl _tabHost = new();
    private readonly TextBox _console = new();
    private readonly LogStream _log;

    public string? InstallServerType { get; init; }
    public string? InstallVersion { get; init; }

    public ServerDetailView(ServerDto server, Action back)
    {
        _server = server;
        _back = back;
        Build();
        UpdateHeader();
        ShowTab("console");
        _ = Refresh();

        // The stream's events come off the UI thread, so each is marshalled back through the
        // dispatcher.
        _log = new LogStream(AgentService.Current.ConsoleUrl(server.id));
        _log.OnLog += line => Dispatcher.BeginInvoke(() => { _console.AppendText(line + Environment.NewLine); _console.ScrollToEnd(); });
        _log.OnState += state => Dispatcher.BeginInvoke(() => { _server = _server with { state = state }; UpdateHeader(); });
        _log.OnCrash += () => Toast.Show(_server.displayName + " crashed", Toast.Kind.Error);
        _ = ConnectConsole();
        Unloaded += (_, _) => _log.Dispose();
    }

    private Style St(string k) => (Style)Application.Current.FindResource(k);
    private Brush Br(string k) => (Brush)Application.Current.FindResource(k);

    private async Task ConnectConsole()
    {
        try { await _log.ConnectAsync(); }
        catch (Exception ex) { _console.AppendText("Console not connected: " + ex.Message + Environment.NewLine); }
    }

    private void Build()
    {
        var grid = new Grid { Margin = new Thickness(36, 28, 36, 28) };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var back = new Button { Content = "←", Style = St("GhostButton"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) };
        back.Click += (_, _) => _back();
        header.Children.Add(back);

        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        _title.Style = St("H1");
        _status.Style = St("Muted");
        info.Children.Add(_title);
        info.Children.Add(_status);
        _stage.Style = St("Eyebrow");
        _line.Style = St("Mono");
        _line.FontSize = 11.5;
        _line.TextTrimming = TextTrimming.CharacterEllipsis;
        _bar.Foreground = Br("LanrolorRed");
        _bar.Background = Br("Hairline");
        _progress.Children.Add(_bar);
        _progress.Children.Add(_stage);
        _progress.Children.Add(_line);
        info.Children.Add(_progress);
        Grid.SetColumn(info, 1);
        header.Children.Add(info);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        _install.Content = Loc.Current.T("server.install");
        _install.Style = St("PrimaryButton");
        _install.Margin = new Thickness(0, 0, 10, 0);
        _install.Click += async (_, _) => await Install();
        _startStop.Click += async (_, _) => await Act(_server.state == "running" ? "stop" : "start");
        _restart.Content = Loc.Current.T("server.restart");
        _restart.Style = St("GhostButton");
        _restart.Margin = new Thickness(10, 0, 0, 0);
        _restart.Click += async (_, _) => await Act("restart");
        actions.Children.Add(_install);
        actions.Children.Add(_startStop);
        actions.Children.Add(_restart);
        Grid.SetColumn(actions, 2);
        header.Children.Add(actions);
        grid.Children.Add(header);

        Grid.SetRow(_tabBar, 1);
        grid.Children.Add(_tabBar);

        _console.IsReadOnly = true;
        _console.FontFamily = (FontFamily)FindResource("MonoFont");
        _console.FontSize = 12;
        _console.TextWrapping = TextWrapping.Wrap;
        _console.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        _console.Background = Br("SurfaceRaised");
        _console.Foreground = Br("Text");
        _console.BorderBrush = Br("Hairline");
        _console.Padding = new Thickness(12);
        Grid.SetRow(_tabHost, 2);
        grid.Children.Add(_tabHost);

        Content = grid;
    }

    /// <summary>Worded as ServersView words a server card.</summary>
    private void UpdateHeader()
    {
        var s = _server;
        _title.Text = s.displayName;
        string status = s.installing ? Loc.Current.T("server.installing")
                      : !s.installed ? Loc.Current.T("server.notInstalled")
                      : Loc.Current.T("state." + s.state);
        _status.Text = $"{s.gameName}  ·  {status}";
        bool running = s.state == "running";
        _startStop.Content = running ? Loc.Current.T("server.stop") : Loc.Current.T("server.start");
        _startStop.Style = St(running ? "DangerButton" : "PrimaryButton");
        _startStop.IsEnabled = _restart.IsEnabled = s.installed;
        _install.Visibility = s.installed || s.installing || _progress.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>The server as the agent has it now: the caller's copy can be stale.</summary>
    private async Task Refresh()
    {
        var fresh = (await AgentService.Current.GetServersAsync())?.FirstOrDefault(s => s.id == _server.id);
        if (fresh != null) _server = fresh;
        UpdateHeader();
    }

    private async Task Act(string action)
    {
        if (!await AgentService.Current.ActionAsync(_server.id, action))
            Toast.Show(Loc.Current.T("server.actionFailed"), Toast.Kind.Error);
    }

    private async Task Install()
    {
        _progress.Visibility = Visibility.Visible;
        UpdateHeader();
        try
        {
            await AgentService.Current.InstallAsync(_server.id, p => Dispatcher.Invoke(() =>
            {
                _bar.Value = p.percent;
                _stage.Text = p.stage.ToUpperInvariant();
                _line.Text = p.line;
            }), CancellationToken.None, InstallServerType, InstallVersion);
            await Refresh();
            Toast.Show(Loc.Current.T("server.installed"), Toast.Kind.Success);
        }
        catch (Exception ex) { Toast.Show(Loc.Current.T("server.installFailed") + " " + ex.Message, Toast.Kind.Error); }
        _progress.Visibility = Visibility.Collapsed;
        UpdateHeader();
    }

    private void ShowTab(string tab)
    {
        _tabBar.Children.Clear();
        foreach (var t in Tabs)
        {
            var btn = new Button
            {
                Content = Loc.Current.T("server." + t),
                Style = St(t == tab ? "PrimaryButton" : "GhostButton"),
                Margin = new Thickness(0, 0, 8, 8),
                Padding = new Thickness(14, 6, 14, 6),
            };
            btn.Click += (_, _) => ShowTab(t);
            _tabBar.Children.Add(btn);
        }
        _tabHost.Content = tab switch
        {
            "players" => new PlayersTab(_server),
            "metrics" => new MetricsTab(_server),
            "mods" => new ModsTab(_server),
            "backups" => new BackupsTab(_server),
            "files" => new FilesTab(_server),
            "schedule" => new ScheduleTab(_server),
            "config" => new ConfigTab(_server),
            "settings" => new ServerSettingsTab(_server),
            _ => _console,
        };
    }
}
