using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TorviLia.Services;

namespace TorviLia.Views;

/// <summary>The server's own settings: auto-restart and its webhooks.</summary>
public class ServerSettingsTab : UserControl
{
    /// <summary>The events the agent raises, each of which a webhook can follow.</summary>
    private static readonly string[] Events = { "started", "stopped", "crashed", "installed", "backup", "restored" };

    private ServerDto _server;
    private readonly StackPanel _root = new();

    public ServerSettingsTab(ServerDto server)
    {
        _server = server;
        Content = new ScrollViewer { Content = _root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Render();
        _ = Reload();
    }

    private Style St(string k) => (Style)Application.Current.FindResource(k);
    private Brush Br(string k) => (Brush)Application.Current.FindResource(k);

    /// <summary>Reads the server again, since the view that opened this tab may hold an older copy.</summary>
    private async Task Reload()
    {
        var fresh = (await AgentService.Current.GetServersAsync())?.FirstOrDefault(s => s.id == _server.id);
        if (fresh != null) { _server = fresh; Render(); }
    }

    private async Task Update(object changes)
    {
        try
        {
            var s = await AgentService.Current.UpdateServerAsync(_server.id, changes);
            if (s != null) _server = s;
            Toast.Show(Loc.Current.T("settings.saved"), Toast.Kind.Success);
        }
        catch (Exception ex) { Toast.Show(Loc.Current.T("settings.saveFailed") + " " + ex.Message, Toast.Kind.Error); }
        Render();
    }

    private void Render()
    {
        _root.Children.Clear();
        var restartCard = new Border { Style = St("Card"), Margin = new Thickness(0, 0, 0, 16) };
        var rs = new StackPanel();
        var auto = new CheckBox { Content = Loc.Current.T("settings.autoRestart"), IsChecked = _server.autoRestart, Foreground = Br("Text"), FontSize = 14 };
        auto.Click += async (_, _) => await Update(new { autoRestart = auto.IsChecked == true });
        rs.Children.Add(auto);
        rs.Children.Add(new TextBlock { Text = Loc.Current.T("settings.autoRestartHint"), Style = St("Muted"), FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) });
        restartCard.Child = rs;
        _root.Children.Add(restartCard);

        var hooks = _server.hooks ?? Array.Empty<HookDto>();
        var hookCard = new Border { Style = St("Card") };
        var hs = new StackPanel();
        hs.Children.Add(new TextBlock { Text = Loc.Current.T("settings.webhooks").ToUpperInvariant(), Style = St("Eyebrow"), Margin = new Thickness(0, 0, 0, 10) });
        if (hooks.Length == 0)
            hs.Children.Add(new TextBlock { Text = Loc.Current.T("settings.noWebhooks"), Style = St("Muted"), FontSize = 12, Margin = new Thickness(0, 0, 0, 10) });
        foreach (var h in hooks)
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var enabled = new CheckBox { IsChecked = h.enabled, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0), ToolTip = Loc.Current.T("settings.enabled") };
            enabled.Click += async (_, _) => await Update(new { hooks = hooks.Select(x => x.id == h.id ? x with { enabled = enabled.IsChecked == true } : x).ToArray() });
            row.Children.Add(enabled);
            var text = new StackPanel();
            text.Children.Add(new TextBlock { Text = h.label, Foreground = Br("Text"), FontWeight = FontWeights.SemiBold });
            text.Children.Add(new TextBlock { Text = h.url, Style = St("Mono"), FontSize = 11.5, Foreground = Br("TextMuted"), TextTrimming = TextTrimming.CharacterEllipsis });
            text.Children.Add(new TextBlock { Text = string.Join(" · ", h.events ?? Array.Empty<string>()), Style = St("Muted"), FontSize = 11.5 });
            Grid.SetColumn(text, 1);
            row.Children.Add(text);
            var remove = new Button { Content = Loc.Current.T("common.remove"), Style = St("GhostButton"), VerticalAlignment = VerticalAlignment.Center };
            remove.Click += async (_, _) => await Update(new { hooks = hooks.Where(x => x.id != h.id).ToArray() });
            Grid.SetColumn(remove, 2);
            row.Children.Add(remove);
            hs.Children.Add(row);
        }

        hs.Children.Add(new TextBlock { Text = Loc.Current.T("settings.addWebhook").ToUpperInvariant(), Style = St("Eyebrow"), Margin = new Thickness(0, 12, 0, 8) });
        var label = new TextBox { Style = St("Input"), Margin = new Thickness(0, 0, 0, 8) };
        var url = new TextBox { Style = St("Input"), Margin = new Thickness(0, 0, 0, 8) };
        hs.Children.Add(new TextBlock { Text = Loc.Current.T("settings.webhookLabel"), Style = St("Muted"), FontSize = 12 });
        hs.Children.Add(label);
        hs.Children.Add(new TextBlock { Text = Loc.Current.T("settings.webhookUrl"), Style = St("Muted"), FontSize = 12 });
        hs.Children.Add(url);
        var evRow = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
        var boxes = Events.Select(e => new CheckBox { Content = e, Tag = e, Foreground = Br("Text"), Margin = new Thickness(0, 0, 14, 6) }).ToList();
        boxes.ForEach(b => evRow.Children.Add(b));
        hs.Children.Add(evRow);
        var add = new Button { Content = Loc.Current.T("settings.addWebhook"), Style = St("PrimaryButton"), HorizontalAlignment = HorizontalAlignment.Left };
        add.Click += async (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(url.Text)) { Toast.Show(Loc.Current.T("settings.webhookUrlFirst"), Toast.Kind.Warning); return; }
            var hook = new HookDto("hook_" + Guid.NewGuid().ToString("n")[..8],
                string.IsNullOrWhiteSpace(label.Text) ? url.Text.Trim() : label.Text.Trim(), url.Text.Trim(),
                boxes.Where(b => b.IsChecked == true).Select(b => (string)b.Tag).ToArray(), "", "", true);
            await Update(new { hooks = hooks.Append(hook).ToArray() });
        };
        hs.Children.Add(add);
        hookCard.Child = hs;
        _root.Children.Add(hookCard);
    }
}
