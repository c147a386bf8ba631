/*
 * Shows the diagnostic log in a read-only monospace text box with a button that copies it. The box
 * starts with the lines from DiagLog.Current.Snapshot() joined by newlines. Each later LineAdded
 * event appends one line on the control's dispatcher and scrolls to the end. The subscription is
 * made in the constructor and removed when the control unloads.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media;
using TorviLia.Services;

namespace TorviLia.Views;

/// <summary>
/// A live, selectable view of the diagnostic log. Useful when a user can't (or
/// doesn't want to) open the log file — we can just ask them to copy this.
/// </summary>
public class DiagnosticsView : UserControl
{
    private readonly TextBox _box;

    public DiagnosticsView()
    {
        var root = new DockPanel { Margin = new System.Windows.Thickness(24) };

        var head = new DockPanel { LastChildFill = false };
        DockPanel.SetDock(head, System.Windows.Controls.Dock.Top);
        var title = new TextBlock
        {
            Text = "Diagnostics",
            FontSize = 22,
            FontWeight = System.Windows.FontWeights.Bold,
            Foreground = Brushes.White,
        };
        DockPanel.SetDock(title, System.Windows.Controls.Dock.Left);
        head.Children.Add(title);

        var copy = new Button { Content = "Copy log", Padding = new System.Windows.Thickness(14, 7, 14, 7) };
        copy.Click += (_, _) =>
        {
            // Reads the box at click time, after the constructor has assigned it; any clipboard
            // exception is swallowed, so a failed copy changes nothing.
            try { System.Windows.Clipboard.SetText(_box?.Text ?? ""); } catch { }
        };
        DockPanel.SetDock(copy, System.Windows.Controls.Dock.Right);
        head.Children.Add(copy);

        root.Children.Add(head);

        _box = new TextBox
        {
            IsReadOnly = true,
            TextWrapping = System.Windows.TextWrapping.NoWrap,
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
            FontFamily = new System.Windows.Media.FontFamily("Cascadia Mono, Consolas, monospace"),
            FontSize = 12,
            Background = new SolidColorBrush(Color.FromRgb(0x0E, 0x0E, 0x12)),
            Foreground = new SolidColorBrush(Color.FromRgb(0xC8, 0xC8, 0xD0)),
            BorderThickness = new System.Windows.Thickness(1),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x26, 0x26, 0x2E)),
            Padding = new System.Windows.Thickness(10),
            Margin = new System.Windows.Thickness(0, 14, 0, 0),
            Text = string.Join(Environment.NewLine, DiagLog.Current.Snapshot()),
        };
        root.Children.Add(_box);

        Content = root;
        // Attached only once _box exists, because OnLine writes into it.
        DiagLog.Current.LineAdded += OnLine;
        // Detaching on Unloaded stops the shared log from calling into this control, and from
        // keeping it reachable, once it leaves the visual tree.
        Unloaded += (_, _) => DiagLog.Current.LineAdded -= OnLine;
    }

    /// <summary>
    /// Dispatcher.Invoke runs the append on the thread that owns the text box and blocks the
    /// raising thread until it is done.
    /// </summary>
    private void OnLine(string line) => Dispatcher.Invoke(() =>
    {
        _box.AppendText(Environment.NewLine + line);
        _box.ScrollToEnd();
    });
}
