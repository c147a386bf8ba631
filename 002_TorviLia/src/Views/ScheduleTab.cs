/*
 * A WPF tab that lets the user view, add and remove scheduled restart, update and backup tasks for
 * one server through AgentService, and start a SteamCMD update on demand. The constructor builds
 * the controls once, then starts LoadTasks, which clears and refills the task list from the agent.
 * Adding or removing a task calls LoadTasks again, so the list always reflects the agent's answer,
 * not local edits. When AgentService.Current.IsPro is false, Build shows only a lock card and
 * LoadTasks returns at once. A load counter lets an older load that finishes late drop its result.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TorviLia.Services;

namespace TorviLia.Views;

public class ScheduleTab : UserControl
{
    /// <summary>
    /// The server whose tasks are shown; its id goes into every agent call made here.
    /// </summary>
    private readonly ServerDto _server;
    /// <summary>
    /// Assigned only in Build's Pro path; for non-Pro users they stay null, and no control that
    /// reads them is created.
    /// </summary>
    private ComboBox _kind, _mode, _weekday, _dayOfMonth;
    private TextBox _time, _interval;
    /// <summary>
    /// Holds the header and one row per task; every LoadTasks clears and refills it, while the add
    /// and manual-update cards below it are built once.
    /// </summary>
    private readonly StackPanel _list = new();
    /// <summary>Counts the loads started, so a load that a newer one overtook drops its answer.</summary>
    private int _loads;

    /// <summary>
    /// LoadTasks is started without awaiting, so the tab is shown before the agent answers and rows
    /// appear when the call completes.
    /// </summary>
    public ScheduleTab(ServerDto server) { _server = server; Build(); LoadTasks(); }

    /// <summary>
    /// Both helpers look up a key in the application resources and cast the result; FindResource
    /// throws if the key is not defined.
    /// </summary>
    private Style St(string k) => (Style)Application.Current.FindResource(k);
    private Brush Br(string k) => (Brush)Application.Current.FindResource(k);

    private void Build()
    {
        // Non-Pro users get only the lock card; the early return skips creating the list inputs
        // and buttons.
        if (!AgentService.Current.IsPro) { Content = ProLock(); return; }

        var scroller = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var root = new StackPanel();

        root.Children.Add(new TextBlock { Text = Loc.Current.T("server.schedule"), Style = St("H2"), Margin = new Thickness(0, 0, 0, 6) });
        root.Children.Add(new TextBlock { Text = "Automate restarts, updates (SteamCMD) and backups. Pick a daily time or an interval. Each task fires its webhook event (configure webhooks in Settings).", Style = St("Muted"), FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 14) });

        // List
        root.Children.Add(_list);

        // Add row
        var addCard = new Border { Style = St("Card"), Margin = new Thickness(0, 6, 0, 14) };
        var addRow = new StackPanel();
        addRow.Children.Add(new TextBlock { Text = "New task", Style = St("Eyebrow"), Margin = new Thickness(0, 0, 0, 12) });
        var ctrl = new StackPanel { Orientation = Orientation.Horizontal };

        _kind = new ComboBox { Style = St("VCombo"), Width = 150, Height = 42, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
        // Tag holds the value sent to the agent and Content the localized label; AddTask reads
        // only the Tag.
        foreach (var (val, label) in new[] { ("restart", Loc.Current.T("schedule.restart")), ("update", Loc.Current.T("schedule.update")), ("backup", Loc.Current.T("schedule.backup")) })
            _kind.Items.Add(new ComboBoxItem { Content = label, Tag = val, Foreground = Br("Text") });
        _kind.SelectedIndex = 0;
        ctrl.Children.Add(_kind);

        _mode = new ComboBox { Style = St("VCombo"), Width = 140, Height = 42, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
        _mode.Items.Add(new ComboBoxItem { Content = "Daily at", Tag = "daily", Foreground = Br("Text") });
        _mode.Items.Add(new ComboBoxItem { Content = "Weekly on", Tag = "weekly", Foreground = Br("Text") });
        _mode.Items.Add(new ComboBoxItem { Content = "Monthly on", Tag = "monthly", Foreground = Br("Text") });
        _mode.Items.Add(new ComboBoxItem { Content = "Every (min)", Tag = "interval", Foreground = Br("Text") });
        _mode.SelectedIndex = 0;
        // The inline Visibility settings below already match the default daily mode, so this
        // handler only runs on later changes.
        _mode.SelectionChanged += (_, _) => UpdateModeInputs();
        ctrl.Children.Add(_mode);

        _weekday = new ComboBox { Style = St("VCombo"), Width = 130, Height = 42, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
        // Monday is listed first but Sunday carries tag 0, the same 0–6 numbering WeekdayName uses
        // when reading tasks back.
        foreach (var (val, label) in new[] { (1, "Monday"), (2, "Tuesday"), (3, "Wednesday"), (4, "Thursday"), (5, "Friday"), (6, "Saturday"), (0, "Sunday") })
            _weekday.Items.Add(new ComboBoxItem { Content = label, Tag = val, Foreground = Br("Text") });
        _weekday.SelectedIndex = 0;
        ctrl.Children.Add(_weekday);

        _dayOfMonth = new ComboBox { Style = St("VCombo"), Width = 90, Height = 42, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
        // Days 1 to 31 are offered for every month; this code does not check the day against
        // shorter months.
        for (int d = 1; d <= 31; d++)
            _dayOfMonth.Items.Add(new ComboBoxItem { Content = d.ToString(), Tag = d, Foreground = Br("Text") });
        _dayOfMonth.SelectedIndex = 0;
        ctrl.Children.Add(_dayOfMonth);

        // AddTask only trims this text and substitutes "06:00" when blank; no time format is
        // checked here.
        _time = new TextBox { Style = St("Input"), Width = 100, Height = 42, Text = "06:00", Margin = new Thickness(0, 0, 10, 0),
            VerticalContentAlignment = VerticalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        _interval = new TextBox { Style = St("Input"), Width = 100, Height = 42, Text = "360", Margin = new Thickness(0, 0, 10, 0),
            VerticalContentAlignment = VerticalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
        ctrl.Children.Add(_time);
        ctrl.Children.Add(_interval);

        var addBtn = new Button { Content = Loc.Current.T("schedule.add"), Style = St("PrimaryButton"), Height = 42, VerticalAlignment = VerticalAlignment.Center };
        // AddTask catches agent failures itself and reports them as a toast.
        addBtn.Click += async (_, _) => await AddTask();
        ctrl.Children.Add(addBtn);
        addRow.Children.Add(ctrl);
        addCard.Child = addRow;
        root.Children.Add(addCard);

        // Manual update button
        var manualCard = new Border { Style = St("Card") };
        var manualRow = new StackPanel();
        manualRow.Children.Add(new TextBlock { Text = "Manual update", Style = St("Eyebrow"), Margin = new Thickness(0, 0, 0, 8) });
        manualRow.Children.Add(new TextBlock { Text = "Run a SteamCMD update right now. The server is stopped during the update if running.", Style = St("Muted"), FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });
        var updBtn = new Button { Content = "Update game files now", Style = St("PrimaryButton"), HorizontalAlignment = HorizontalAlignment.Left };
        updBtn.Click += async (_, _) => await ManualUpdate(updBtn);
        manualRow.Children.Add(updBtn);
        manualCard.Child = manualRow;
        root.Children.Add(manualCard);

        scroller.Content = root;
        Content = scroller;
    }

    private void UpdateModeInputs()
    {
        // With no selection the mode falls back to daily, which shows the time box alone.
        var mode = (_mode.SelectedItem as ComboBoxItem)?.Tag as string ?? "daily";
        _time.Visibility = (mode == "daily" || mode == "weekly" || mode == "monthly") ? Visibility.Visible : Visibility.Collapsed;
        _interval.Visibility = mode == "interval" ? Visibility.Visible : Visibility.Collapsed;
        _weekday.Visibility = mode == "weekly" ? Visibility.Visible : Visibility.Collapsed;
        _dayOfMonth.Visibility = mode == "monthly" ? Visibility.Visible : Visibility.Collapsed;
    }

    private async System.Threading.Tasks.Task LoadTasks()
    {
        if (!AgentService.Current.IsPro) return;
        // Example: load A takes number 1, then a removal starts load B with number 2 before A's
        // reply arrives; when A resumes, _loads is 2, so A returns without adding rows and only B
        // fills the list.
        var load = ++_loads;
        // Clearing happens before the await, so the list stays empty while the agent call is
        // pending.
        _list.Children.Clear();

        var tasks = await AgentService.Current.GetScheduleTasksAsync(_server.id);
        if (load != _loads) return;
        if (tasks.Count == 0)
        {
            _list.Children.Add(new TextBlock { Text = "No scheduled tasks yet. Add one below.", Style = St("Muted"), FontSize = 13, Margin = new Thickness(0, 0, 0, 14) });
            return;
        }

        _list.Children.Add(new TextBlock { Text = "Active tasks", Style = St("Eyebrow"), Margin = new Thickness(0, 0, 0, 10) });
        foreach (var t in tasks)
        {
            var row = new Border { Background = Br("SurfaceRaised"), CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 12, 14, 12), Margin = new Thickness(0, 0, 0, 8), BorderBrush = Br("Hairline"), BorderThickness = new Thickness(1) };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Any kind other than the three known ones gets a plain bullet.
            var icon = new TextBlock { Text = t.kind switch { "restart" => "🔄", "update" => "⬇", "backup" => "💾", _ => "•" }, FontSize = 16, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
            Grid.SetColumn(icon, 0);
            grid.Children.Add(icon);

            // Every mode that is not daily, weekly or monthly is described as an interval; a
            // missing weekday reads as 0, shown as Sunday.
            var desc = t.mode switch {
                "daily" => $"Daily at {t.dailyTime}",
                "weekly" => $"Every {WeekdayName(t.weekday ?? 0)} at {t.dailyTime}",
                "monthly" => $"Day {t.dayOfMonth} of each month at {t.dailyTime}",
                _ => $"Every {t.intervalMinutes} minutes"
            };
            var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            // Upper-cases the first letter of kind, so "backup" shows as "Backup"; an empty kind
            // would throw on index 0.
            info.Children.Add(new TextBlock { Text = char.ToUpper(t.kind[0]) + t.kind[1..], Foreground = Br("Text"), FontWeight = FontWeights.SemiBold, FontSize = 13.5 });
            info.Children.Add(new TextBlock { Text = desc, Foreground = Br("TextMuted"), FontSize = 12, Margin = new Thickness(0, 2, 0, 0) });
            Grid.SetColumn(info, 1);
            grid.Children.Add(info);

            var removeBtn = new Button { Content = "Remove", Style = St("GhostButton"), Padding = new Thickness(12, 5, 12, 5), FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
            // Each handler captures its own task t; after a successful delete the whole list is
            // reloaded from the agent.
            removeBtn.Click += async (_, _) =>
            {
                // The reload sits inside the try, so a failing reload is also reported as "Remove
                // failed".
                try { await AgentService.Current.DeleteScheduleTaskAsync(_server.id, t.id); Toast.Show("Task removed", Toast.Kind.Success); await LoadTasks(); }
                catch (Exception ex) { Toast.Show("Remove failed: " + ex.Message, Toast.Kind.Error); }
            };
            Grid.SetColumn(removeBtn, 2);
            grid.Children.Add(removeBtn);

            row.Child = grid;
            _list.Children.Add(row);
        }
    }

    /// <summary>
    /// Sunday-first numbering, 0 to 6; any other value shows "?".
    /// </summary>
    private static string WeekdayName(int wd) => wd switch { 0 => "Sunday", 1 => "Monday", 2 => "Tuesday", 3 => "Wednesday", 4 => "Thursday", 5 => "Friday", 6 => "Saturday", _ => "?" };

    private async System.Threading.Tasks.Task AddTask()
    {
        var kind = (_kind.SelectedItem as ComboBoxItem)?.Tag as string ?? "restart";
        var mode = (_mode.SelectedItem as ComboBoxItem)?.Tag as string ?? "daily";
        // Takes the first 8 hex digits of a GUID formatted without hyphens, giving a 13-character
        // id such as "task_" followed by eight hex characters.
        var id = "task_" + Guid.NewGuid().ToString("n")[..8];
        var timeStr = string.IsNullOrWhiteSpace(_time.Text) ? "06:00" : _time.Text.Trim();

        // Each mode sends an anonymous object carrying only its own fields; every branch sets
        // enabled to true.
        object dto;
        if (mode == "interval")
        {
            // Rejects text that is not an integer and values below 1, so "0" or "abc" stop here
            // with a toast; "360" becomes 360.
            if (!int.TryParse(_interval.Text.Trim(), out var mins) || mins < 1)
            { Toast.Show("Enter a valid interval in minutes.", Toast.Kind.Error); return; }
            dto = new { id, kind, mode = "interval", intervalMinutes = mins, enabled = true };
        }
        else if (mode == "weekly")
        {
            // The Tag is a boxed int; with nothing selected the pattern fails and the weekday
            // falls back to 0, Sunday.
            var wd = (_weekday.SelectedItem as ComboBoxItem)?.Tag is int w ? w : 0;
            dto = new { id, kind, mode = "weekly", weekday = wd, dailyTime = timeStr, enabled = true };
        }
        else if (mode == "monthly")
        {
            // With nothing selected the day falls back to 1.
            var dom = (_dayOfMonth.SelectedItem as ComboBoxItem)?.Tag is int d ? d : 1;
            dto = new { id, kind, mode = "monthly", dayOfMonth = dom, dailyTime = timeStr, enabled = true };
        }
        else
        {
            dto = new { id, kind, mode = "daily", dailyTime = timeStr, enabled = true };
        }

        try
        {
            // The success toast and reload come only after the agent accepts the task; a failing
            // reload is also reported as "Failed".
            await AgentService.Current.AddScheduleTaskAsync(_server.id, dto);
            Toast.Show("Task added", Toast.Kind.Success);
            await LoadTasks();
        }
        catch (Exception ex) { Toast.Show("Failed: " + ex.Message, Toast.Kind.Error); }
    }

    private async System.Threading.Tasks.Task ManualUpdate(Button btn)
    {
        // The button is disabled for the whole run so a second click cannot start another update
        // while this one is pending.
        btn.IsEnabled = false;
        var orig = btn.Content;
        btn.Content = "Updating…";
        Toast.Show("Update started — watch the Console tab for live SteamCMD output", Toast.Kind.Info);
        try
        {
            // The progress callback discards every line; the earlier toast points the user to the
            // Console tab instead.
            await AgentService.Current.InstallAsync(_server.id, _ => { }, System.Threading.CancellationToken.None);
            Toast.Show("Update finished", Toast.Kind.Success);
        }
        catch (Exception ex) { Toast.Show("Update failed: " + ex.Message, Toast.Kind.Error); }
        // Reached after both success and failure, because the catch handles every Exception, so
        // the button always returns to its original label and state.
        btn.Content = orig;
        btn.IsEnabled = true;
    }

    private UIElement ProLock()
    {
        var card = new Border { Style = St("Card"), Padding = new Thickness(40) };
        var s = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        s.Children.Add(new TextBlock { Text = Loc.Current.T("schedule.proOnly"), Style = St("H2"), HorizontalAlignment = HorizontalAlignment.Center });
        var btn = new Button { Content = Loc.Current.T("pro.cta"), Style = St("PrimaryButton"), Margin = new Thickness(0, 16, 0, 0), HorizontalAlignment = HorizontalAlignment.Center };
        // Opens the Pro view through Nav; this tab stays locked until it is built again.
        btn.Click += (_, _) => Nav.Show(new ProView());
        s.Children.Add(btn);
        card.Child = s;
        return card;
    }
}
