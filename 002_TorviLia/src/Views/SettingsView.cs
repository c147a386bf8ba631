/*
 * Builds the settings screen as one scrolling stack of cards: language, data folder, version and
 * updates, dashboard link, Steam account and plan. The constructor calls Build once, and Build
 * adds the cards in that order, some through separate card builders. Each card wires its own
 * handlers, which change App.Config, persist it with App.SaveConfig, and call AgentService,
 * UpdateService or DeviceLink. Values that need the agent are loaded asynchronously without
 * awaiting, so placeholders show first and are filled in later. Dashboard link changes rebuild the
 * screen with Nav.Show(new SettingsView()), and two static fields rate-limit update checks across
 * every instance.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TorviLia.Services;

namespace TorviLia.Views;

public class SettingsView : UserControl
{
    /// <summary>
    /// The whole tree is built once here; afterwards only the async loaders and click handlers
    /// change what is shown.
    /// </summary>
    public SettingsView() { Build(); }

    // ---------- Version / updates card ----------
    private Border BuildVersionCard()
    {
        // The client version is read synchronously, the agent version is filled in later by
        // LoadAgentVersion, and the button runs an update check limited by the shared cooldown.
        var b = new Border { Style = St("Card"), Margin = new Thickness(0, 0, 0, 14) };
        var sp = new StackPanel();
        sp.Children.Add(new TextBlock { Text = "VERSION & UPDATES", Style = St("Eyebrow"), Margin = new Thickness(0,0,0,12) });

        // Read once when the card is built; the same string is passed to LoadAgentVersion so the
        // two rows can be compared.
        string clientVer = UpdateService.Current.CurrentVersion;

        // Client version row
        var clientRow = new Grid { Margin = new Thickness(0,0,0,6) };
        clientRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        clientRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        clientRow.Children.Add(new TextBlock { Text = "Client", Foreground = Br("TextMuted"), FontSize = 13 });
        var clientVal = new TextBlock { Text = "v" + clientVer, Style = St("Mono"), FontSize = 13, Foreground = Br("Text") };
        Grid.SetColumn(clientVal, 1);
        clientRow.Children.Add(clientVal);
        sp.Children.Add(clientRow);

        // Agent version row (loads async)
        var agentRow = new Grid { Margin = new Thickness(0,0,0,12) };
        agentRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        agentRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        agentRow.Children.Add(new TextBlock { Text = "Agent", Foreground = Br("TextMuted"), FontSize = 13 });
        var agentVal = new TextBlock { Text = "checking…", Style = St("Mono"), FontSize = 13, Foreground = Br("Text") };
        Grid.SetColumn(agentVal, 1);
        agentRow.Children.Add(agentVal);
        sp.Children.Add(agentRow);
        // Started without awaiting so the card shows "checking…" at once; LoadAgentVersion catches
        // failures of the agent call itself and then shows "unknown".
        _ = LoadAgentVersion(agentVal, clientVer);

        var status = new TextBlock { Style = St("Muted"), FontSize = 12, Margin = new Thickness(0, 0, 0, 10), TextWrapping = TextWrapping.Wrap };
        sp.Children.Add(status);

        var btn = new Button { Content = "Check for updates", Style = St("PrimaryButton"), HorizontalAlignment = HorizontalAlignment.Left };
        btn.Click += async (_, __) =>
        {
            // _lastUpdateCheck is static, so the cooldown also covers fresh SettingsView
            // instances. On the first click it is DateTime.MinValue, which makes the wait far
            // larger than the cooldown.
            var wait = DateTime.UtcNow - _lastUpdateCheck;
            if (wait < UpdateCooldown)
            {
                // Truncating and adding one keeps the hint from reading zero: with 10 minutes
                // elapsed, 20.0 minutes remain and 21 is shown; with 29.5 remaining, 30 is shown.
                int minutesLeft = (int)(UpdateCooldown - wait).TotalMinutes + 1;
                status.Text = $"Please wait ~{minutesLeft} more minute(s) before checking again.";
                status.Foreground = Br("Warn");
                return;
            }

            // The time is stamped before the check runs, so a check that fails or finds nothing
            // also starts the 30-minute cooldown.
            _lastUpdateCheck = DateTime.UtcNow;
            // Disabled while the check is awaited so that a second click can't start an
            // overlapping check; the finally block enables it again on every path.
            btn.IsEnabled = false;
            status.Foreground = Br("TextMuted");
            status.Text = "Checking for updates…";
            try
            {
                var info = await UpdateService.Current.CheckAsync();
                // A null result is treated the same as "no update available".
                if (info != null && info.Available)
                {
                    status.Foreground = Br("Online");
                    status.Text = $"Update available: v{info.LatestVersion}. Opening updater…";
                    // When there is no MainWindow instance, only the status text reports the
                    // update.
                    MainWindow.Instance?.PromptUpdate(info);
                }
                else
                {
                    status.Foreground = Br("TextMuted");
                    status.Text = "You're on the latest version.";
                }
            }
            catch (Exception ex)
            {
                status.Foreground = Br("Crash");
                status.Text = "Update check failed: " + ex.Message;
            }
            finally { btn.IsEnabled = true; }
        };
        sp.Children.Add(btn);

        sp.Children.Add(new TextBlock
        {
            Text = "The agent ships with the client and updates together. Updates are checked automatically every few hours.",
            Style = St("Muted"), FontSize = 11, Margin = new Thickness(0, 10, 0, 0),
            TextWrapping = TextWrapping.Wrap
        });
        b.Child = sp;
        return b;
    }

    /// <summary>
    /// Shows the agent version as "v" plus the reported text and colors it Warn when it differs
    /// from a non-blank client version, unless the agent reports "dev". For example, client "1.4.0"
    /// with agent "1.3.9" shows "v1.3.9" in Warn. The comparison is exact, so "1.4" and "1.4.0"
    /// count as different.
    /// </summary>
    private async Task LoadAgentVersion(TextBlock target, string clientVer)
    {
        string? agentVer = null;
        // Any exception from the agent call is discarded, leaving agentVer null.
        try { agentVer = await AgentService.Current.GetAgentVersionAsync(); } catch { }
        // A null or blank answer, or an agent that can't be reached, means the agent version
        // couldn't be read; the text shows "unknown" and no comparison is made.
        if (string.IsNullOrWhiteSpace(agentVer))
        {
            target.Text = "unknown";
            return;
        }
        target.Text = "v" + agentVer;
        if (!string.IsNullOrWhiteSpace(clientVer) && agentVer != clientVer && agentVer != "dev")
            target.Foreground = Br("Warn");
    }

    /// <summary>
    /// Both helpers look up application-level resources by key; FindResource throws if the key is
    /// missing, and the cast throws if the resource has another type.
    /// </summary>
    private Style St(string k) => (Style)Application.Current.FindResource(k);
    private System.Windows.Media.Brush Br(string k) => (System.Windows.Media.Brush)Application.Current.FindResource(k);

    private void Build()
    {
        var root = new StackPanel { Margin = new Thickness(36, 28, 36, 28) };
        // The title and some card headers go through Loc; the version, hub and Steam cards use
        // fixed English text.
        root.Children.Add(new TextBlock { Text = Loc.Current.T("nav.settings"), Style = St("DisplayXL"), Margin = new Thickness(0,0,0,24) });

        // Language
        var langCard = new Border { Style = St("Card"), Margin = new Thickness(0,0,0,14) };
        var langSp = new StackPanel();
        langSp.Children.Add(new TextBlock { Text = Loc.Current.T("setup.chooseLanguage").ToUpperInvariant(), Style = St("Eyebrow"), Margin = new Thickness(0,0,0,12) });

        var combo = new ComboBox { Style = St("VCombo"), HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 220 };
        foreach (var l in Loc.Current.Available)
        {
            var item = new ComboBoxItem { Content = l.Name, Tag = l.Code, Foreground = Br("Text") };
            combo.Items.Add(item);
            // Preselects the active language; if no code matches, the combo starts with nothing
            // selected.
            if (l.Code == Loc.Current.LanguageCode) combo.SelectedItem = item;
        }
        // Attached after the preselection loop, so setting the initial SelectedItem does not save
        // the config or show the toast.
        combo.SelectionChanged += (_, __) =>
        {
            if (combo.SelectedItem is ComboBoxItem it && it.Tag is string code)
            {
                // The language takes effect in Loc at once and is persisted, but labels that
                // already exist keep their old text, which is what the toast tells the user.
                Loc.Current.SetLanguage(code);
                App.Config.Language = code; App.SaveConfig();
                Toast.Show("Language updated. Reopen a screen to refresh labels.", Toast.Kind.Success);
            }
        };
        langSp.Children.Add(combo);
        langCard.Child = langSp;
        root.Children.Add(langCard);

        // Data dir
        var dirCard = new Border { Style = St("Card"), Margin = new Thickness(0,0,0,14) };
        var dirSp = new StackPanel();
        dirSp.Children.Add(new TextBlock { Text = Loc.Current.T("setup.dataDir").ToUpperInvariant(), Style = St("Eyebrow"), Margin = new Thickness(0,0,0,8) });
        dirSp.Children.Add(new TextBlock { Text = App.DataDir, Style = St("Mono"), FontSize = 12, Foreground = Br("TextMuted") });
        dirSp.Children.Add(new TextBlock { Text = Loc.Current.T("settings.datadir.layout"), Style = St("Muted"), FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) });
        var openBtn = new Button { Content = Loc.Current.T("settings.datadir.open"), Style = St("GhostButton"), Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        // UseShellExecute must be true so the folder path is opened by the shell rather than
        // started as an executable; failures are reported in a toast instead of escaping the
        // handler.
        openBtn.Click += (_, __) => { try { Process.Start(new ProcessStartInfo { FileName = App.DataDir, UseShellExecute = true }); } catch (Exception ex) { Toast.Show("Could not open folder: " + ex.Message, Toast.Kind.Error); } };
        dirSp.Children.Add(openBtn);
        dirCard.Child = dirSp;
        root.Children.Add(dirCard);

        // Version / updates
        root.Children.Add(BuildVersionCard());

        // Dashboard (Hub) connection
        root.Children.Add(BuildHubCard());

        // ---------- Steam account ----------
        root.Children.Add(BuildSteamCard());

        // Plan
        var planCard = new Border { Style = St("Card") };
        var planSp = new StackPanel();
        planSp.Children.Add(new TextBlock { Text = "PLAN", Style = St("Eyebrow") });
        // The plan label and the upgrade button depend on IsPro as read at build time; a later
        // change in plan shows only after the view is rebuilt.
        planSp.Children.Add(new TextBlock
        {
            Text = AgentService.Current.IsPro ? "TorviLia Pro" : "TorviLia Free",
            Style = St("H2"), Margin = new Thickness(0,6,0,0)
        });
        if (!AgentService.Current.IsPro)
        {
            var up = new Button { Content = Loc.Current.T("nav.upgrade"), Style = St("PrimaryButton"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 14, 0, 0) };
            up.Click += (_, __) => Nav.Show(new ProView());
            planSp.Children.Add(up);
        }
        planCard.Child = planSp;
        root.Children.Add(planCard);

        // Wrapped in a ScrollViewer because the stacked cards can be taller than the window.
        Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    // ---------- Dashboard (Hub) card ----------
    private Border BuildHubCard()
    {
        // The card's state rests only on whether device.key exists in the data folder; the file's
        // contents are never read here.
        var card = new Border { Style = St("Card"), Margin = new Thickness(0, 0, 0, 14) };
        var sp = new StackPanel();
        sp.Children.Add(new TextBlock { Text = "DASHBOARD (hub.example)", Style = St("Eyebrow"), Margin = new Thickness(0, 0, 0, 8) });

        string deviceKeyPath = System.IO.Path.Combine(App.DataDir, "device.key");
        // Checked once while building, which is why every link or unlink path ends by showing a
        // new SettingsView.
        bool linked = System.IO.File.Exists(deviceKeyPath);
        sp.Children.Add(new TextBlock
        {
            Text = linked
                ? "This device is linked to the dashboard. It appears under Devices when the app is running."
                : "Link this device to control it from the web dashboard. Generate a code in the dashboard (Add a device) and paste it here.",
            Style = St("Mono"), FontSize = 12, Foreground = Br("TextMuted"), TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        });

        sp.Children.Add(new TextBlock { Text = "Hub URL", Foreground = Br("TextMuted"), FontSize = 11, Margin = new Thickness(0, 0, 0, 4) });
        // Prefilled from config; an edited URL is saved only when one of the link buttons is
        // clicked.
        var urlBox = new TextBox { Style = St("Input"), Text = App.Config.HubUrl };
        sp.Children.Add(urlBox);

        if (!linked)
        {
            // ---- Browser sign-in (preferred: no code to copy) ----
            var ssoBtn = new Button { Content = "Sign in with Lanrolor ID", Style = St("PrimaryButton"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 14, 0, 10) };
            ssoBtn.Click += async (_, __) =>
            {
                // The trimmed URL is saved before the browser flow so that the agent restarted
                // below uses it.
                string hub = urlBox.Text.Trim();
                if (string.IsNullOrWhiteSpace(hub)) { Toast.Show("Enter the hub URL first.", Toast.Kind.Warning); return; }
                App.Config.HubUrl = hub; App.SaveConfig();
                // Disabled for the whole browser flow so a second sign-in can't start in parallel.
                ssoBtn.IsEnabled = false;
                ssoBtn.Content = "Waiting for sign-in...";
                try
                {
                    // Only the enroll code from the returned pair is used; a blank code means
                    // sign-in did not complete.
                    var (enrollCode, _) = await DeviceLink.LinkViaBrowserAsync(hub);
                    if (!string.IsNullOrWhiteSpace(enrollCode))
                    {
                        // Feed the fresh one-time code to the agent, which enrolls and writes device.key.
                        App.Config.EnrollToken = enrollCode; App.Config.HubEnabled = true; App.SaveConfig();
                        // The agent is restarted so it reads the new EnrollToken and HubEnabled
                        // from config.
                        await AgentService.Current.RestartAsync(App.DataDir, App.Config.LicenseKey);
                        // The agent exchanges the code asynchronously; the saved enroll code would be
                        // one-time-used, so wait for device.key, then clear the stored code.
                        bool ok = false;
                        // Polls once per second up to 20 times, about 20 seconds, and stops early
                        // as soon as device.key exists.
                        for (int i = 0; i < 20; i++) { await Task.Delay(1000); if (System.IO.File.Exists(deviceKeyPath)) { ok = true; break; } }
                        // On success the view is replaced and the method returns, so the button of
                        // the discarded view is not re-enabled.
                        if (ok) { App.Config.EnrollToken = ""; App.SaveConfig(); Toast.Show("Signed in and linked! This device now appears in the dashboard.", Toast.Kind.Success); Nav.Show(new SettingsView()); return; }
                        else Toast.Show("Signed in, but linking didn't finish. Check the hub URL and your plan's device limit, then try again.", Toast.Kind.Warning);
                    }
                    else Toast.Show("Sign-in didn't complete. Try again or use a code below.", Toast.Kind.Warning);
                }
                catch (Exception ex) { Toast.Show("Sign-in failed: " + ex.Message, Toast.Kind.Error); }
                // Reached on every path except success, including exceptions, so the button
                // becomes usable again.
                ssoBtn.IsEnabled = true; ssoBtn.Content = "Sign in with Lanrolor ID";
            };
            sp.Children.Add(ssoBtn);

            // ---- Manual code fallback ----
            sp.Children.Add(new TextBlock { Text = "or paste a one-time code", Foreground = Br("TextMuted"), FontSize = 11, Margin = new Thickness(0, 4, 0, 4) });
            var codeBox = new TextBox { Style = St("Input") };
            sp.Children.Add(codeBox);
            var connectBtn = new Button { Content = "Link to dashboard", Style = St("PrimaryButton"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 14, 0, 0) };
            connectBtn.Click += async (_, __) =>
            {
                string hub = urlBox.Text.Trim(), code = codeBox.Text.Trim();
                if (string.IsNullOrWhiteSpace(hub) || string.IsNullOrWhiteSpace(code)) { Toast.Show("Enter the hub URL and enroll code from the dashboard.", Toast.Kind.Warning); return; }
                // Unlike the browser path, the pasted code is stored as EnrollToken together with
                // the URL before the restart; on failure it stays in config.
                App.Config.HubUrl = hub; App.Config.EnrollToken = code; App.Config.HubEnabled = true; App.SaveConfig();
                connectBtn.IsEnabled = false; connectBtn.Content = "Linking...";
                try
                {
                    await AgentService.Current.RestartAsync(App.DataDir, App.Config.LicenseKey);
                    bool linkedOk = false;
                    // Same polling as the browser path: up to 20 one-second waits for device.key.
                    for (int i = 0; i < 20; i++) { await Task.Delay(1000); if (System.IO.File.Exists(deviceKeyPath)) { linkedOk = true; break; } }
                    if (linkedOk) { App.Config.EnrollToken = ""; App.SaveConfig(); Toast.Show("Device linked! It now appears in the dashboard.", Toast.Kind.Success); Nav.Show(new SettingsView()); }
                    else { Toast.Show("Could not link. Check the code (expires after 10 min) and hub URL, then see Diagnostics.", Toast.Kind.Error); connectBtn.IsEnabled = true; connectBtn.Content = "Link to dashboard"; }
                }
                catch (Exception ex) { Toast.Show("Link failed: " + ex.Message, Toast.Kind.Error); connectBtn.IsEnabled = true; connectBtn.Content = "Link to dashboard"; }
            };
            sp.Children.Add(connectBtn);
        }
        else
        {
            var unlink = new Button { Content = "Unlink this device", Style = St("GhostButton"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 14, 0, 0) };
            unlink.Click += async (_, __) =>
            {
                // A failed delete is ignored; the config is still reset, and if the file remains,
                // the rebuilt view shows the device as linked again.
                try { System.IO.File.Delete(deviceKeyPath); } catch { }
                App.Config.HubEnabled = false; App.Config.EnrollToken = ""; App.SaveConfig();
                // The restart makes the agent run with HubEnabled false.
                try { await AgentService.Current.RestartAsync(App.DataDir, App.Config.LicenseKey); Toast.Show("Device unlinked.", Toast.Kind.Info); }
                catch (Exception ex) { Toast.Show("Agent restart failed: " + ex.Message, Toast.Kind.Error); }
                // Rebuilt whether or not the restart succeeded, so the card re-checks device.key.
                Nav.Show(new SettingsView());
            };
            sp.Children.Add(unlink);
        }

        card.Child = sp;
        return card;
    }

    // ---------- Steam account card ----------
    private Border BuildSteamCard()
    {
        // Shows the Steam login held by the agent and lets the user save a username and password
        // or revert to the anonymous account; LoadAsync fills the fields when the card is built.
        var card = new Border { Style = St("Card"), Margin = new Thickness(0, 0, 0, 14) };
        var sp = new StackPanel();
        sp.Children.Add(new TextBlock { Text = "STEAM ACCOUNT", Style = St("Eyebrow"), Margin = new Thickness(0, 0, 0, 8) });
        sp.Children.Add(new TextBlock
        {
            Text = "SteamCMD downloads game files using the anonymous account by default, which works for most dedicated servers. Some games require a real Steam account that owns them — enter it here to use it for installs and updates.",
            Style = St("Muted"), FontSize = 12, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 14), MaxWidth = 640
        });

        // Created here but added below the buttons, so messages from loading, saving and clearing
        // all appear under them.
        var status = new TextBlock { Style = St("Muted"), FontSize = 12, Margin = new Thickness(0, 0, 0, 10), TextWrapping = TextWrapping.Wrap };

        var userBox = new TextBox { Style = St("Input"), Margin = new Thickness(0, 0, 0, 10) };
        sp.Children.Add(new TextBlock { Text = "Steam username", Foreground = Br("TextMuted"), FontSize = 12, Margin = new Thickness(0, 0, 0, 4) });
        sp.Children.Add(userBox);

        var passBox = new PasswordBox { Style = St("InputPassword"), Margin = new Thickness(0, 0, 0, 4) };
        sp.Children.Add(new TextBlock { Text = "Steam password", Foreground = Br("TextMuted"), FontSize = 12, Margin = new Thickness(0, 0, 0, 4) });
        sp.Children.Add(passBox);
        sp.Children.Add(new TextBlock { Text = "Leave blank to keep the stored password.", Style = St("Muted"), FontSize = 11, Margin = new Thickness(0, 0, 0, 12) });

        sp.Children.Add(new TextBlock
        {
            Text = "If the account has Steam Guard (2FA), that's fine — during an install you'll be asked for the current code from your Steam Mobile app or email, and it'll be submitted automatically.",
            Style = St("Muted"), FontSize = 11, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 14), MaxWidth = 640
        });

        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        var saveBtn = new Button { Content = "Save Steam login", Style = St("PrimaryButton"), Margin = new Thickness(0, 0, 10, 0) };
        var clearBtn = new Button { Content = "Use anonymous", Style = St("GhostButton") };
        buttons.Children.Add(saveBtn);
        buttons.Children.Add(clearBtn);
        sp.Children.Add(buttons);
        sp.Children.Add(status);

        // A null result from the agent is shown as "Couldn't reach the agent." and leaves the
        // username box empty.
        async Task LoadAsync()
        {
            var s = await AgentService.Current.GetSteamSettingsAsync();
            if (s is null) { status.Text = "Couldn't reach the agent."; status.Foreground = Br("Warn"); return; }
            userBox.Text = s.username ?? "";
            // The anonymous flag decides the message; otherwise the text shows the stored username
            // and notes whether a password is stored.
            if (s.anonymous) { status.Text = "Currently using the anonymous Steam account."; status.Foreground = Br("TextMuted"); }
            else { status.Text = "Using Steam account: " + s.username + (s.hasPassword ? " (password stored)" : ""); status.Foreground = Br("Online"); }
        }
        _ = LoadAsync();

        saveBtn.Click += async (_, __) =>
        {
            string user = userBox.Text.Trim();
            // A blank username is rejected here; reverting to anonymous is only done through the
            // clear button.
            if (string.IsNullOrEmpty(user))
            {
                status.Text = "Enter a username, or use ‘Use anonymous’ to clear it.";
                status.Foreground = Br("Warn");
                return;
            }
            saveBtn.IsEnabled = false;
            try
            {
                // The password is sent exactly as typed and may be empty.
                await AgentService.Current.SaveSteamSettingsAsync(user, passBox.Password);
                // Cleared only after a successful save, so the password stays in the box if saving
                // throws.
                passBox.Clear();
                status.Text = "Saved. SteamCMD will use the account ‘" + user + "’ for installs and updates.";
                status.Foreground = Br("Online");
            }
            catch (Exception ex)
            {
                status.Text = "Could not save: " + ex.Message;
                status.Foreground = Br("Warn");
            }
            finally { saveBtn.IsEnabled = true; }
        };

        clearBtn.Click += async (_, __) =>
        {
            clearBtn.IsEnabled = false;
            try
            {
                // Empty strings for both username and password are how this card asks the agent to
                // revert to the anonymous account.
                await AgentService.Current.SaveSteamSettingsAsync("", "");
                userBox.Text = ""; passBox.Clear();
                status.Text = "Reverted to the anonymous Steam account.";
                status.Foreground = Br("TextMuted");
            }
            catch (Exception ex)
            {
                status.Text = "Could not clear: " + ex.Message;
                status.Foreground = Br("Warn");
            }
            finally { clearBtn.IsEnabled = true; }
        };

        card.Child = sp;
        return card;
    }

    // ---------- Update rate limiter ----------
    private static DateTime _lastUpdateCheck = DateTime.MinValue;
    /// <summary>
    /// Thirty minutes between manual update checks; both fields are static, so the limit is shared
    /// by every SettingsView for the life of the process.
    /// </summary>
    private static readonly TimeSpan UpdateCooldown = TimeSpan.FromMinutes(30);
}
