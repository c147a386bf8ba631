/*
 * Builds the main shell window and keeps its chrome in step with a background agent and remote
 * services. The constructor registers the content, toast and modal hosts, shows the servers page,
 * then starts four dispatcher timers: status pill every 4 s, bell every 15 s, announcements every
 * 5 min and update check every 4 h. Most refreshes run once straight away and swallow their
 * errors, so a failed poll leaves the last shown state in place. The update path runs
 * CheckForUpdate, then ShowUpdateModal, then RunUpdate, and _dismissedUpdateVersion links these
 * calls. ShowTutorial is a public entry point that lays a step-by-step overlay over RootGrid.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TorviLia.Services;

namespace TorviLia.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Set to the most recently constructed window, so other code can reach it, for example through
    /// PromptUpdate.
    /// </summary>
    public static MainWindow? Instance { get; private set; }

    /// <summary>
    /// Public route into the same modal that CheckForUpdate opens, so it also records the version
    /// in _dismissedUpdateVersion.
    /// </summary>
    public void PromptUpdate(UpdateService.UpdateInfo info) => ShowUpdateModal(info);
    private System.Windows.Threading.DispatcherTimer? _statusTimer;
    /// <summary>
    /// Version whose update modal has already been shown. Later non-critical checks for this same
    /// version stay quiet.
    /// </summary>
    private string? _dismissedUpdateVersion;
    private System.Windows.Threading.DispatcherTimer? _bellTimer;
    /// <summary>
    /// Last notification list fetched by RefreshBell. ToggleBell renders it without fetching again,
    /// so the panel can lag the server by up to one bell interval.
    /// </summary>
    private NotificationDto[] _notes = Array.Empty<NotificationDto>();

    public MainWindow()
    {
        // Instance is assigned before InitializeComponent, so it is already set while the XAML
        // loads.
        Instance = this;
        InitializeComponent();
        // The three hosts are registered before the first Navigate call passes a view to
        // Services.Nav.Show, and before any timer or fetch can raise a toast or modal.
        Services.Nav.Register(ContentHost);
        Toast.Register(ToastHost);
        Modal.Register(ModalHost);
        ApplyTexts();
        ConfigureProBanner();
        Navigate("servers");
        // DispatcherTimer ticks run on the UI thread, so RefreshStatusPill can write to StatusPill
        // and the other elements directly.
        _statusTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        _statusTimer.Tick += async (_, _) => await RefreshStatusPill();
        _statusTimer.Start();
        _bellTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        _bellTimer.Tick += async (_, _) => await RefreshBell();
        _bellTimer.Start();
        // Discarded tasks start the first bell and agent-badge refresh now rather than after the
        // first interval. RefreshAgentBadge runs only this once.
        _ = RefreshBell();
        _ = RefreshAgentBadge();
        // The handler may fire on any thread, so Dispatcher.Invoke moves both UI updates onto the
        // UI thread. The banner is rebuilt first, then the texts, which include the Pro-dependent
        // button label.
        AgentService.Current.ProStatusChanged += () => Dispatcher.Invoke(() => { ConfigureProBanner(); ApplyTexts(); });
        _ = PollProShortly();
        _ = CheckForUpdate();
        _ = LoadAnnouncements();
        // These two timers are held only in locals; once started, the dispatcher keeps them
        // running for the life of the window.
        var annTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
        annTimer.Tick += async (_, _) => await LoadAnnouncements();
        annTimer.Start();
        var updateTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromHours(4) };
        updateTimer.Tick += async (_, _) => await CheckForUpdate();
        updateTimer.Start();
    }

    /// <summary>
    /// Ids already turned into banners. HashSet.Add returns false for a repeat, so the 5-minute
    /// refresh never adds a second banner for the same id.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<int> _shownAnnouncements = new();
    /// <summary>
    /// Ids the user closed. Together with the shown set, this stops a banner from coming back on
    /// later fetches.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<int> _dismissedAnnouncements = new();

    private async System.Threading.Tasks.Task LoadAnnouncements()
    {
        try
        {
            // Any failure in the fetch or the UI work lands in the empty catch, which leaves the
            // current banners unchanged.
            var items = await AnnouncementService.Current.FetchAsync();
            Dispatcher.Invoke(() =>
            {
                foreach (var a in items)
                {
                    // An id is skipped if it was dismissed, or if it is already in the shown set.
                    // In the second case Add returns false, so the test both checks the id and
                    // records it.
                    if (_dismissedAnnouncements.Contains(a.id) || !_shownAnnouncements.Add(a.id)) continue;
                    AnnouncementHost.Children.Add(BuildAnnouncementBanner(a));
                }
            });
        }
        catch { }
    }

    private FrameworkElement BuildAnnouncementBanner(Announcement a)
    {
        // "critical" maps to Crash, "warning" to Warn, and any other level, null included, falls
        // back to the default accent.
        var accent = a.level switch
        {
            "critical" => (Brush)FindResource("Crash"),
            "warning" => (Brush)FindResource("Warn"),
            _ => (Brush)FindResource("LanrolorRed"),
        };
        // The banner starts shifted 60 px upward, matching the animation's From value, so it does
        // not flash in its final place before the slide starts.
        var border = new Border
        {
            Background = (Brush)FindResource("SurfaceRaised"),
            BorderBrush = accent,
            BorderThickness = new Thickness(0, 0, 0, 2),
            Padding = new Thickness(20, 12, 16, 12),
            RenderTransform = new System.Windows.Media.TranslateTransform(0, -60),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            { BlurRadius = 20, ShadowDepth = 2, Opacity = 0.4, Color = System.Windows.Media.Colors.Black },
        };
        // There are three columns: an auto-width dot, a star-width message that takes the leftover
        // width and wraps, and an auto-width close button.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var dot = new System.Windows.Shapes.Ellipse
        {
            Width = 8, Height = 8, Fill = accent,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0),
        };
        Grid.SetColumn(dot, 0);
        grid.Children.Add(dot);
        var msg = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        };
        msg.Inlines.Add(new System.Windows.Documents.Run(a.title) { FontWeight = FontWeights.Bold });
        // The body is a second run on the same line after three spaces, so title and body wrap
        // together as one paragraph.
        msg.Inlines.Add(new System.Windows.Documents.Run("   " + a.body)
        { Foreground = (Brush)FindResource("TextMuted") });
        Grid.SetColumn(msg, 1);
        grid.Children.Add(msg);
        var close = new Button
        {
            Content = "✕", Style = (Style)FindResource("GhostButton"),
            Padding = new Thickness(8, 3, 8, 3), FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Recording the id before removing the border keeps the next LoadAnnouncements pass from
        // rebuilding this banner.
        close.Click += (_, _) =>
        {
            _dismissedAnnouncements.Add(a.id);
            AnnouncementHost.Children.Remove(border);
        };
        Grid.SetColumn(close, 2);
        grid.Children.Add(close);
        border.Child = grid;
        // The animation starts on Loaded, once the banner is in the visual tree. It moves Y from
        // -60 to 0 over 420 ms and eases out.
        border.Loaded += (_, _) =>
        {
            ((System.Windows.Media.TranslateTransform)border.RenderTransform).BeginAnimation(
                System.Windows.Media.TranslateTransform.YProperty,
                new System.Windows.Media.Animation.DoubleAnimation
                {
                    From = -60, To = 0,
                    Duration = TimeSpan.FromMilliseconds(420),
                    EasingFunction = new System.Windows.Media.Animation.CubicEase
                    { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut },
                });
        };
        return border;
    }

    private async System.Threading.Tasks.Task PollProShortly()
    {
        // Polls at most 8 times, 1.5 s apart, so about 12 s at most, and stops early once IsPro
        // turns true.
        for (var i = 0; i < 8; i++)
        {
            await System.Threading.Tasks.Task.Delay(1500);
            await AgentService.Current.RefreshProAsync();
            if (AgentService.Current.IsPro) break;
        }
    }

    private async System.Threading.Tasks.Task CheckForUpdate()
    {
        var info = await UpdateService.Current.CheckAsync();
        // A null result, which includes a failed check, and a result with nothing available both
        // end here without any UI.
        if (info is null || !info.Available) return;
        // Critical updates skip the dismissal test, so they reappear on every 4-hour check.
        // Non-critical ones appear once per version.
        if (!info.Critical && info.LatestVersion == _dismissedUpdateVersion) return;
        Dispatcher.Invoke(() => ShowUpdateModal(info));
    }

    private void ShowUpdateModal(UpdateService.UpdateInfo info)
    {
        var t = Loc.Current;
        var headline = info.Critical ? t.T("update.critical") : t.T("update.available");
        // The message is the localized headline, then the latest and current versions. The
        // changelog follows after a blank line only if it has visible text.
        var msg = $"{headline}: TorviLia {info.LatestVersion} ({t.T("update.youHave")} {info.CurrentVersion}).";
        if (!string.IsNullOrWhiteSpace(info.Changelog)) msg += "\n\n" + info.Changelog;
        // The confirm action starts RunUpdate. Choosing "later" only closes the dialog; the
        // version is still recorded just below.
        Modal.Confirm(t.T("update.title"), msg, t.T("update.installNow"), t.T("common.later"),
            () => RunUpdate(info), critical: info.Critical);
        // The version is recorded as soon as the modal opens, not when it is declined. So a
        // non-critical update shows once per version, whichever button was pressed.
        _dismissedUpdateVersion = info.LatestVersion;
    }

    private void RunUpdate(UpdateService.UpdateInfo info)
    {
        var t = Loc.Current;
        var panel = new StackPanel { Width = 440 };
        var status = new TextBlock { Text = t.T("update.preparing"), Foreground = (Brush)FindResource("TextMuted"), FontSize = 13, Margin = new Thickness(0, 0, 0, 14), TextWrapping = TextWrapping.Wrap };
        panel.Children.Add(status);
        // ClipToBounds on the 440 px track hides the parts of the sliding bar that lie outside it
        // during the indeterminate sweep.
        var track = new Border { Height = 8, Width = 440, CornerRadius = new CornerRadius(4), Background = (Brush)FindResource("Hairline"), ClipToBounds = true, HorizontalAlignment = HorizontalAlignment.Left };
        Border fill = new() { Height = 8, Width = 0, CornerRadius = new CornerRadius(4), HorizontalAlignment = HorizontalAlignment.Left, Background = (Brush)FindResource("RedRail") };
        track.Child = fill; panel.Children.Add(track);
        // Only the close callback is kept; the failure path uses it. The dialog is marked critical
        // when the update is.
        var (_, close) = Modal.Custom(t.T("update.updating"), panel, critical: info.Critical);
        // Holds the running sweep, or null when none is running. The progress callback tests it so
        // it does not start a second sweep.
        System.Windows.Media.Animation.Storyboard? pulse = null;
        void Pulse()
        {
            // Indeterminate sweep: a fixed-width bar sliding across the clipped track.
            fill.BeginAnimation(WidthProperty, null);
            fill.Width = 132;
            // The bar goes from -132 to 440, so each 1.1 s pass starts fully off the left edge and
            // ends fully past the right edge of the 440 px track.
            var slide = new System.Windows.Media.Animation.DoubleAnimation
            { From = -132, To = 440, Duration = TimeSpan.FromMilliseconds(1100),
              RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever };
            var tf = new System.Windows.Media.TranslateTransform();
            fill.RenderTransform = tf;
            pulse = new System.Windows.Media.Animation.Storyboard();
            System.Windows.Media.Animation.Storyboard.SetTarget(slide, tf);
            System.Windows.Media.Animation.Storyboard.SetTargetProperty(slide,
                new PropertyPath(System.Windows.Media.TranslateTransform.XProperty));
            pulse.Children.Add(slide);
            pulse.Begin();
        }
        void StopPulse()
        {
            pulse?.Stop();
            pulse = null;
            // Dropping the transform puts the bar back at the left edge before a real progress
            // width is animated.
            fill.RenderTransform = null;
        }
        void SetProgress(double p)
        {
            StopPulse();
            // The fraction is clamped to [0,1] and scaled to the track width, for example p = 0.25
            // gives 110 px and p = 1.4 gives 440 px. Each call animates from the current width
            // over 250 ms.
            fill.BeginAnimation(WidthProperty,
                new System.Windows.Media.Animation.DoubleAnimation
                { To = 440 * Math.Clamp(p, 0, 1), Duration = TimeSpan.FromMilliseconds(250) });
        }
        // The download runs on the thread pool. Each progress callback uses Dispatcher.Invoke, so
        // all status, sweep and width changes happen on the UI thread.
        _ = Task.Run(async () =>
        {
            var ok = await UpdateService.Current.DownloadAndInstallAsync(info, (p, line) =>
                Dispatcher.Invoke(() =>
                {
                    status.Text = line;
                    // A negative p means progress is unknown: the sweep starts once and keeps
                    // running. Any p of zero or more stops the sweep and shows a real fraction.
                    if (p < 0) { if (pulse is null) Pulse(); }
                    else SetProgress(p);
                }));
            // On failure the dialog closes and an error toast appears. On success the dialog stays
            // open with the "applying" text and a fresh sweep.
            if (!ok)
                Dispatcher.Invoke(() => { close(); Toast.Show(t.T("update.failed"), Toast.Kind.Error); });
            else
                Dispatcher.Invoke(() => { status.Text = t.T("update.applying"); Pulse(); });
        });
    }

    private void ApplyTexts()
    {
        var t = Loc.Current;
        NavServers.Content = t.T("nav.servers");
        NavLibrary.Content = t.T("nav.library");
        NavSettings.Content = t.T("nav.settings");
        NavDiagnostics.Content = t.T("nav.diagnostics");
        // The button reads the "online" text for Pro users and the upgrade text for everyone else.
        ProBannerBtn.Content = AgentService.Current.IsPro ? t.T("common.online") : t.T("nav.upgrade");
    }

    private void ConfigureProBanner()
    {
        var t = Loc.Current;
        // Both branches set the same title; only the body text and the button's visibility differ
        // by Pro status.
        if (AgentService.Current.IsPro)
        {
            ProBannerTitle.Text = t.T("pro.title");
            ProBannerBody.Text = t.T("pro.web");
            ProBannerBtn.Visibility = Visibility.Collapsed;
        }
        else
        {
            ProBannerTitle.Text = t.T("pro.title");
            ProBannerBody.Text = t.T("pro.unlimited") + " · " + t.T("pro.schedule");
        }
    }

    private void Nav(object sender, RoutedEventArgs e)
    {
        // The RadioButton's Tag holds the route string. Senders without a string Tag are ignored.
        if (sender is RadioButton rb && rb.Tag is string route) Navigate(route);
    }

    private void Navigate(string route)
    {
        // Each navigation builds a fresh view, so no page state survives moving between pages. An
        // unknown route falls back to the servers page.
        UserControl view = route switch
        {
            "servers" => new ServersView(OnOpenServer),
            "library" => new LibraryView(),
            "settings" => new SettingsView(),
            "diagnostics" => new DiagnosticsView(),
            _ => new ServersView(OnOpenServer),
        };
        Services.Nav.Show(view);
    }

    private void OnOpenServer(ServerDto server)
    {
        // The detail view gets a callback that returns to a freshly built servers list.
        var detail = new ServerDetailView(server, () => Navigate("servers"));
        Services.Nav.Show(detail);
    }

    private void OpenPro(object sender, RoutedEventArgs e) => Services.Nav.Show(new ProView());

    private async System.Threading.Tasks.Task RefreshStatusPill()
    {
        try
        {
            // A null list leaves the pill as it was. Any exception is swallowed by the catch
            // below.
            var servers = await AgentService.Current.GetServersAsync();
            if (servers is null) return;
            // Only servers whose state is exactly "running" count. For example, three running
            // servers show "3" followed by the localized "online" word.
            var running = servers.Count(s => s.state == "running");
            if (running > 0)
            {
                StatusPill.Visibility = Visibility.Visible;
                StatusDot.Fill = (Brush)FindResource("Online");
                StatusLabel.Text = $"{running} {Loc.Current.T("common.online")}";
            }
            else
            {
                // With no running servers the pill is hidden.
                StatusPill.Visibility = Visibility.Collapsed;
            }
        }
        catch { }
    }

    // The version lives INSIDE the agent (not in this UI). Showing it makes a stale
    // agent visible instead of silently killing every new feature.
    private async System.Threading.Tasks.Task RefreshAgentBadge()
    {
        try
        {
            var v = await AgentService.Current.GetAgentVersionAsync();
            // A null or blank version string gives the warning badge that asks for a reinstall.
            if (string.IsNullOrWhiteSpace(v))
            {
                AgentBadge.Visibility = Visibility.Visible;
                AgentDot.Fill = (Brush)FindResource("Warn");
                AgentLabel.Text = "Agent: not reporting — reinstall";
                AgentLabel.Foreground = (Brush)FindResource("Warn");
            }
            else
            {
                AgentBadge.Visibility = Visibility.Visible;
                // An agent whose version differs from this GUI is running old code.
                // It should've been replaced at install — flag it if not.
                var ui = UpdateService.Current?.CurrentVersion ?? "";
                // The outdated warning is shown only when the UI version is known and not "0.0.0",
                // the agent is not "dev", and the two strings differ exactly.
                if (!string.IsNullOrWhiteSpace(ui) && v != "dev" && ui != "0.0.0" && v != ui)
                {
                    AgentDot.Fill = (Brush)FindResource("Warn");
                    AgentLabel.Text = "Agent v" + v + " — outdated, reinstall";
                    AgentLabel.Foreground = (Brush)FindResource("Warn");
                }
                else
                {
                    AgentDot.Fill = (Brush)FindResource("Online");
                    AgentLabel.Text = "Agent v" + v + " ✓";
                    AgentLabel.Foreground = (Brush)FindResource("TextMuted");
                }
            }
        }
        catch
        {
            // Any exception from the version call is shown as an offline agent with the Crash dot
            // colour.
            AgentBadge.Visibility = Visibility.Visible;
            AgentDot.Fill = (Brush)FindResource("Crash");
            AgentLabel.Text = "Agent: offline";
            AgentLabel.Foreground = (Brush)FindResource("TextMuted");
        }
    }

    private async System.Threading.Tasks.Task RefreshBell()
    {
        try
        {
            var r = await AgentService.Current.GetNotificationsAsync();
            // A null response keeps the previous _notes and badge. Missing notifications become an
            // empty array, so ToggleBell can read Length safely.
            if (r is null) return;
            _notes = r.notifications ?? Array.Empty<NotificationDto>();
            // ApplyTemplate makes sure the template parts exist before FindName looks up the badge
            // elements. If either part is missing, the badge is left alone.
            BellBtn.ApplyTemplate();
            if (BellBtn.Template.FindName("BellBadge", BellBtn) is Border badge &&
                BellBtn.Template.FindName("BellCount", BellBtn) is TextBlock count)
            {
                if (r.unread > 0)
                {
                    badge.Visibility = Visibility.Visible;
                    // The count is capped for display: 7 unread shows "7", 12 shows "9+". Zero or
                    // a negative count hides the badge.
                    count.Text = r.unread > 9 ? "9+" : r.unread.ToString();
                }
                else badge.Visibility = Visibility.Collapsed;
            }
        }
        catch { }
    }

    /// <summary>
    /// This is an async void event handler. The feed is marked read and the badge hidden before the
    /// panel is built from the cached _notes.
    /// </summary>
    private async void ToggleBell(object sender, RoutedEventArgs e)
    {
        // Opening marks the feed read (like a normal notification panel).
        await AgentService.Current.MarkNotificationsReadAsync();
        BellBtn.ApplyTemplate();
        if (BellBtn.Template.FindName("BellBadge", BellBtn) is Border b)
            b.Visibility = Visibility.Collapsed;

        var panel = new StackPanel { MinWidth = 360 };
        // An empty cache shows a single centered message and no Clear button.
        if (_notes.Length == 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "You're all caught up.",
                Foreground = (Brush)FindResource("TextMuted"),
                FontSize = 13,
                Margin = new Thickness(0, 8, 0, 8),
                HorizontalAlignment = HorizontalAlignment.Center,
            });
        }
        else
        {
            var list = new ScrollViewer { MaxHeight = 420, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            var stack = new StackPanel();
            foreach (var n in _notes)
            {
                var card = new Border
                {
                    Background = (Brush)FindResource("SurfaceRaised"),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(12, 10, 12, 10),
                    Margin = new Thickness(0, 0, 0, 8),
                };
                var g = new Grid();
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                // "error", "warning" and "success" get their own dot colours. Any other severity,
                // null included, is muted.
                Brush sevBrush = n.severity switch
                {
                    "error" => (Brush)FindResource("Crash"),
                    "warning" => (Brush)FindResource("Warn"),
                    "success" => (Brush)FindResource("Online"),
                    _ => (Brush)FindResource("TextMuted"),
                };
                var dot = new System.Windows.Shapes.Ellipse
                {
                    Width = 8, Height = 8, Fill = sevBrush,
                    Margin = new Thickness(0, 5, 11, 0), VerticalAlignment = VerticalAlignment.Top,
                };
                Grid.SetColumn(dot, 0);
                g.Children.Add(dot);
                var txt = new StackPanel();
                txt.Children.Add(new TextBlock
                {
                    Text = n.title,
                    Foreground = (Brush)FindResource("Text"),
                    FontWeight = FontWeights.SemiBold,
                    FontSize = 13, TextWrapping = TextWrapping.Wrap,
                });
                // The body line is added only when it has visible text. The title and relative
                // time are always shown.
                if (!string.IsNullOrWhiteSpace(n.body))
                    txt.Children.Add(new TextBlock
                    {
                        Text = n.body,
                        Foreground = (Brush)FindResource("TextMuted"),
                        FontSize = 12, TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 2, 0, 0),
                    });
                txt.Children.Add(new TextBlock
                {
                    Text = Ago(n.time),
                    Foreground = (Brush)FindResource("TextFaint"),
                    FontSize = 11, Margin = new Thickness(0, 3, 0, 0),
                });
                Grid.SetColumn(txt, 1);
                g.Children.Add(txt);
                card.Child = g;
                stack.Children.Add(card);
            }
            list.Content = stack;
            panel.Children.Add(list);

            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 8, 0, 0),
            };
            var clear = new Button
            {
                Content = "Clear all",
                Style = (Style)FindResource("GhostButton"),
                FontSize = 12,
                Padding = new Thickness(12, 5, 12, 5),
            };
            actions.Children.Add(clear);
            panel.Children.Add(actions);

            // Modal.Custom is called here so its close callback exists before the Clear handler
            // uses it.
            var (_, close) = Modal.Custom("Notifications", panel);
            clear.Click += async (_, _) =>
            {
                // The server feed is cleared first, then the local cache is emptied so reopening
                // shows the caught-up message, then the modal closes.
                await AgentService.Current.ClearNotificationsAsync();
                _notes = Array.Empty<NotificationDto>();
                close();
            };
            // Returning here keeps the second Modal.Custom call below, meant for the empty case,
            // from opening another modal.
            return;
        }
        Modal.Custom("Notifications", panel);
    }

    private static string Ago(long unixSeconds)
    {
        // Elapsed seconds use integer division, so values round down. For example, 90 s gives "1m
        // ago", 7200 s gives "2h ago" and 200000 s gives "2d ago". A time in the future gives a
        // negative difference and reads "just now".
        var d = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - unixSeconds;
        if (d < 60) return "just now";
        if (d < 3600) return (d / 60) + "m ago";
        if (d < 86400) return (d / 3600) + "h ago";
        return (d / 86400) + "d ago";
    }

    // ----- Window chrome -----

    private void TitleDrag(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // DragMove needs the left button to be down, so other buttons are filtered out here.
        if (e.ChangedButton == System.Windows.Input.MouseButton.Left) DragMove();
    }

    private void Minimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void CloseWin(object sender, RoutedEventArgs e) => Close();

    public void ShowTutorial(Action onDone)
    {
        // Step-by-step welcome walkthrough, drawn over the whole window with a dim backdrop.
        var steps = new[]
        {
            ("Welcome to TorviLia 👋",
             "This is your control center for game servers — Palworld, ARK, Minecraft, Rust, Valheim and more. Let's take 20 seconds to show you around. You can skip anytime.", "🎮"),
            ("Add a server",
             "Hit \"+ Add Server\" on the Servers page, pick a game, choose a folder, and install. TorviLia downloads and sets everything up via SteamCMD or the right Minecraft build.", "➕"),
            ("Control & configure",
             "Open a server to Start/Stop/Restart it, edit its configuration (form or raw mode), see live players and console, manage mods and backups, and browse its files.", "⚙"),
            ("Automate it",
             "Use Schedule for daily/weekly/monthly restarts, updates and backups. Add Discord webhooks per event, and turn on auto-restart so crashes recover themselves.", "⏱"),
            ("Manage from anywhere",
             "Sign in with Lanrolor ID (Settings → Connect to hub) to control your servers from the web dashboard at dashboard.example — and watch live CPU/RAM/uptime per device.", "🌐"),
        };
        // Index of the current step, shared by Render and the Next handler. It only increases and
        // stops at the last step.
        int idx = 0;

        // The backdrop is a near-black brush at alpha 210 of 255, so the window stays faintly
        // visible behind the card.
        var overlay = new Border
        {
            Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromArgb(210, 6, 6, 8)),
        };
        // Z-index 100 puts the overlay above the other children of RootGrid, and the row span of 2
        // lets it cover two grid rows.
        System.Windows.Controls.Panel.SetZIndex(overlay, 100);
        System.Windows.Controls.Grid.SetRowSpan(overlay, 2);

        var card = new Border
        {
            Background = (Brush)FindResource("Surface"),
            BorderBrush = (Brush)FindResource("LanrolorRed"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(32),
            MaxWidth = 460,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            { BlurRadius = 40, ShadowDepth = 0, Opacity = 0.6, Color = System.Windows.Media.Colors.Black },
        };

        var stack = new StackPanel();
        var icon = new TextBlock { FontSize = 40, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 16) };
        var title = new TextBlock { Style = (Style)FindResource("H2"), HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 12) };
        var bodyT = new TextBlock { Foreground = (Brush)FindResource("TextMuted"), FontSize = 14, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, LineHeight = 21, Margin = new Thickness(0, 0, 0, 22) };

        // dots
        var dots = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 22) };
        // One dot per step. Render highlights the dot at idx and greys out the rest.
        var dotEllipses = new System.Windows.Shapes.Ellipse[steps.Length];
        for (int i = 0; i < steps.Length; i++)
        {
            var d = new System.Windows.Shapes.Ellipse
            {
                Width = 7, Height = 7, Margin = new Thickness(4, 0, 4, 0),
                Fill = (Brush)FindResource("Hairline"),
            };
            dotEllipses[i] = d; dots.Children.Add(d);
        }

        var btnRow = new Grid();
        btnRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        btnRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        btnRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var skip = new Button { Content = "Skip", Style = (Style)FindResource("GhostButton"), HorizontalAlignment = HorizontalAlignment.Left };
        var next = new Button { Content = "Next", Style = (Style)FindResource("PrimaryButton"), HorizontalAlignment = HorizontalAlignment.Right };
        Grid.SetColumn(skip, 0); Grid.SetColumn(next, 2);
        btnRow.Children.Add(skip); btnRow.Children.Add(next);

        stack.Children.Add(icon);
        stack.Children.Add(title);
        stack.Children.Add(bodyT);
        stack.Children.Add(dots);
        stack.Children.Add(btnRow);
        card.Child = stack;
        overlay.Child = card;

        void Render()
        {
            // Each tuple holds title, body and icon, in that order, so Item3 is the icon and Item1
            // is the title.
            var s = steps[idx];
            icon.Text = s.Item3;
            title.Text = s.Item1;
            bodyT.Text = s.Item2;
            for (int i = 0; i < dotEllipses.Length; i++)
                dotEllipses[i].Fill = (Brush)FindResource(i == idx ? "LanrolorRed" : "Hairline");
            // On the last step the primary button reads "Get started", and its click then finishes
            // the walkthrough.
            next.Content = idx == steps.Length - 1 ? "Get started" : "Next";
        }
        void Finish()
        {
            // Both Skip and the final Next come through here: the overlay is removed, then onDone
            // runs if one was given.
            RootGrid.Children.Remove(overlay);
            onDone?.Invoke();
        }

        skip.Click += (_, _) => Finish();
        next.Click += (_, _) =>
        {
            if (idx >= steps.Length - 1) Finish();
            else { idx++; Render(); }
        };
        // The first step is rendered before the overlay is attached, so the card never appears
        // blank.
        Render();
        RootGrid.Children.Add(overlay);
    }
}
