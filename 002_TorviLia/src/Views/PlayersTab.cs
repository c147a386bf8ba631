/*
 * Lists the players online on one server and offers broadcast, save, kick and ban actions through
 * AgentService. Build creates the count card, the action bar and an empty _list panel once; Load
 * runs at construction and every 10 seconds, rebuilding _list from the agent's reply. Each player
 * row gets Kick and Ban buttons that route through ConfirmAction, which asks via Modal.Confirm,
 * sends the player action and reloads the list on success. Outcomes are reported to the user
 * through Toast.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using TorviLia.Services;

namespace TorviLia.Views;

/// <summary>Live player list plus server actions (broadcast, save).</summary>
public class PlayersTab : UserControl
{
    private readonly ServerDto _server;
    /// <summary>
    /// _count shows "online / max" or a dash; _note is a static footer.
    /// </summary>
    private readonly TextBlock _count = new(), _note = new();
    /// <summary>
    /// Rebuilt from scratch on each Load; it holds either player rows or a single status message.
    /// </summary>
    private readonly StackPanel _list = new();
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(10) };

    /// <summary>
    /// Same lifecycle as the metrics tab: build, immediate fire-and-forget Load, then a 10-second
    /// poll that stops on Unloaded.
    /// </summary>
    public PlayersTab(ServerDto server)
    {
        _server = server;
        Build();
        _ = Load();
        _timer.Tick += async (_, _) => await Load();
        _timer.Start();
        Unloaded += (_, _) => _timer.Stop();
    }

    private Style St(string k) => (Style)Application.Current.FindResource(k);

    private void Build()
    {
        var root = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var stack = new StackPanel();

        // Count card
        var countCard = new Border { Style = St("Card"), Margin = new Thickness(0,0,0,14),
            HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 160 };
        var cs = new StackPanel();
        cs.Children.Add(new TextBlock { Text = "PLAYERS ONLINE", Style = St("Eyebrow") });
        _count.Style = St("DisplayXL");
        _count.Text = "—";
        _count.Margin = new Thickness(0,8,0,0);
        cs.Children.Add(_count);
        countCard.Child = cs;
        stack.Children.Add(countCard);

        // Actions bar
        var actions = new Border { Style = St("Card"), Margin = new Thickness(0,0,0,14), Padding = new Thickness(16) };
        var a = new StackPanel();
        a.Children.Add(new TextBlock { Text = "SERVER ACTIONS", Style = St("Eyebrow") });
        var row = new Grid { Margin = new Thickness(0,10,0,0) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Message text for Broadcast; it sits in the star column so the two buttons keep their
        // natural width.
        var msg = new TextBox { Style = St("Input"), VerticalContentAlignment = VerticalAlignment.Center, MinHeight = 40 };
        Grid.SetColumn(msg, 0); row.Children.Add(msg);

        var broadcast = new Button { Content = "Broadcast", Style = St("GhostButton"),
            Margin = new Thickness(8,0,0,0), Padding = new Thickness(16,8,16,8) };
        Grid.SetColumn(broadcast, 1);
        broadcast.Click += async (_, _) =>
        {
            // A null Text becomes an empty string, and whitespace-only input is treated as empty
            // and rejected before any request.
            var m = msg.Text?.Trim() ?? "";
            if (m.Length == 0) { Toast.Show("Enter a message to broadcast", Toast.Kind.Error); return; }
            // Disabling the button while the request is pending stops a second click from sending
            // the same announcement again.
            broadcast.IsEnabled = false;
            var (ok, err) = await AgentService.Current.ServerActionAsync(_server.id, "announce", m);
            broadcast.IsEnabled = true;
            // The box is cleared only on success so a failed message can be retried without
            // retyping.
            if (ok) { Toast.Show("Message broadcast to players", Toast.Kind.Success); msg.Text = ""; }
            else Toast.Show("Broadcast failed: " + err, Toast.Kind.Error);
        };
        row.Children.Add(broadcast);

        var save = new Button { Content = "Save World", Style = St("GhostButton"),
            Margin = new Thickness(8,0,0,0), Padding = new Thickness(16,8,16,8) };
        Grid.SetColumn(save, 2);
        save.Click += async (_, _) =>
        {
            save.IsEnabled = false;
            // Save sends no argument; the button is disabled during the request like Broadcast.
            var (ok, err) = await AgentService.Current.ServerActionAsync(_server.id, "save", null);
            save.IsEnabled = true;
            if (ok) Toast.Show("World saved", Toast.Kind.Success);
            else Toast.Show("Save failed: " + err, Toast.Kind.Error);
        };
        row.Children.Add(save);

        a.Children.Add(row);
        actions.Child = a;
        stack.Children.Add(actions);

        stack.Children.Add(_list);

        _note.Style = St("Muted");
        _note.FontSize = 11;
        _note.Margin = new Thickness(0,12,0,0);
        _note.Text = "Updates every 10s";
        stack.Children.Add(_note);

        root.Content = stack;
        Content = root;
    }

    private async Task Load()
    {
        try
        {
            var p = await AgentService.Current.GetPlayersAsync(_server.id);
            // Clearing happens after the await, so the old list stays visible while the request is
            // in flight.
            _list.Children.Clear();
            // A null reply or an offline server shows a dash and a single offline message instead
            // of rows.
            if (p == null || !p.online)
            {
                _count.Text = "—";
                _list.Children.Add(new TextBlock { Text = "Server is offline.", Style = St("Muted"),
                    Margin = new Thickness(0,4,0,0) });
                return;
            }

            var list = p.players ?? new List<PlayerInfo>();
            // With a known limit the count reads e.g. "3 / 10"; a maxPlayers of 0 or less shows
            // just "3".
            _count.Text = p.maxPlayers > 0 ? $"{p.playerCount} / {p.maxPlayers}" : $"{p.playerCount}";

            if (list.Count == 0)
            {
                // The empty-list message is picked in order: source "none" means no live list for
                // this game, otherwise a non-empty note is appended, otherwise the plain default.
                string msg = "No players online.";
                if (p.source == "none") msg = "Live player list isn't available for this game.";
                else if (!string.IsNullOrEmpty(p.note)) msg = $"No players online ({p.note}).";
                _list.Children.Add(new TextBlock { Text = msg, Style = St("Muted"), Margin = new Thickness(0,4,0,0) });
                return;
            }

            // Each iteration gets its own pl, so the Kick and Ban handlers below capture the right
            // player.
            foreach (var pl in list)
            {
                var row = new Border { Style = St("Card"), Margin = new Thickness(0,0,0,8),
                    Padding = new Thickness(14,9,14,9) };
                var g = new Grid();
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var info = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                // The instance FindResource searches this control's resource tree before the
                // application's, unlike St.
                var dot = new Ellipse { Width = 8, Height = 8, Fill = (Brush)FindResource("Online"), Margin = new Thickness(0,0,12,0), VerticalAlignment = VerticalAlignment.Center };
                info.Children.Add(dot);

                var nameStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                nameStack.Children.Add(new TextBlock { Text = pl.name, Foreground = (Brush)FindResource("Text"), FontWeight = FontWeights.SemiBold });
                var meta = new StackPanel { Orientation = Orientation.Horizontal };
                if (!string.IsNullOrEmpty(pl.id)) meta.Children.Add(new TextBlock { Text = pl.id, Style = St("Muted"), FontSize = 10.5 });
                // The separator is added only when an id already precedes the ping, e.g. "abc123
                // ·  45 ms" or just "45 ms"; a ping of 0 or less is hidden.
                if (pl.ping > 0) meta.Children.Add(new TextBlock { Text = (meta.Children.Count > 0 ? "  ·  " : "") + $"{pl.ping} ms", Style = St("Muted"), FontSize = 10.5 });
                if (meta.Children.Count > 0) nameStack.Children.Add(meta);
                info.Children.Add(nameStack);
                g.Children.Add(info);

                // Kick/ban identify the player by id, falling back to the name
                string ident = !string.IsNullOrEmpty(pl.id) ? pl.id : pl.name;
                var acts = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                var kick = new Button { Content = "Kick", Style = St("GhostButton"),
                    Padding = new Thickness(12,5,12,5), FontSize = 12 };
                // The dialog shows the name while the request uses ident.
                kick.Click += (_, _) => ConfirmAction("Kick player", $"Kick \"{pl.name}\" from the server?", "Kick", "kick", ident, pl.name);
                acts.Children.Add(kick);
                var ban = new Button { Content = "Ban", Style = St("GhostButton"),
                    Padding = new Thickness(12,5,12,5), FontSize = 12, Margin = new Thickness(8,0,0,0) };
                ban.Click += (_, _) => ConfirmAction("Ban player", $"Ban \"{pl.name}\"? They won't be able to rejoin.", "Ban", "ban", ident, pl.name);
                acts.Children.Add(ban);
                Grid.SetColumn(acts, 1);
                g.Children.Add(acts);

                row.Child = g;
                _list.Children.Add(row);
            }
        }
        catch { }
    }

    /// <summary>
    /// Wraps a player action in a confirmation dialog; the request runs only from the confirm
    /// callback, and the final argument to Modal.Confirm is true only for ban.
    /// </summary>
    private void ConfirmAction(string title, string message, string confirmLabel, string action, string ident, string displayName)
    {
        Modal.Confirm(title, message, confirmLabel, "Cancel", async () =>
        {
            var (ok, err) = await AgentService.Current.PlayerActionAsync(_server.id, action, ident, null);
            // On success the list is reloaded at once instead of waiting up to 10 seconds for the
            // next tick.
            if (ok) { Toast.Show(confirmLabel + " sent for " + displayName, Toast.Kind.Success); await Load(); }
            else Toast.Show(confirmLabel + " failed: " + err, Toast.Kind.Error);
        }, action == "ban");
    }
}
