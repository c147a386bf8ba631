/*
 * Shows a server's latest CPU, memory and player figures as three stat cards, plus a line-and-area
 * chart of each metric's history. The constructor builds the visual tree once and then calls Load
 * right away and on every 5-second tick; Load fetches the metrics and hands each series to
 * DrawChart. DrawChart puts a fresh Canvas into the chart's Border and stores a Render closure in
 * _renderActions under that Border. The shared ChartLoaded and ChartSized handlers look the
 * closure up by sender, so each chart redraws at its current size whenever it loads or resizes.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using TorviLia.Services;

namespace TorviLia.Views;

/// <summary>Live CPU / memory / player-count charts with a polling loop.</summary>
public class MetricsTab : UserControl
{
    private readonly ServerDto _server;
    /// <summary>
    /// Value text blocks for the stat cards; StatCard styles them and Load overwrites their Text.
    /// </summary>
    private readonly TextBlock _cpu = new(), _mem = new(), _players = new();
    /// <summary>
    /// Fixed-height hosts whose Child canvas DrawChart replaces on every successful Load.
    /// </summary>
    private readonly Border _cpuChart = new(), _memChart = new(), _playerChart = new();
    private readonly DispatcherTimer _timer = new() { Interval = System.TimeSpan.FromSeconds(5) };
    // Each chart registers a render action so Loaded / SizeChanged can drive it.
    private readonly Dictionary<Border, System.Action> _renderActions = new();

    /// <summary>
    /// The timer is started here and stopped on Unloaded, so polling runs only from construction
    /// until the control is unloaded.
    /// </summary>
    public MetricsTab(ServerDto server)
    {
        _server = server;
        Build();
        // Fire-and-forget first fetch so the cards fill before the first tick; Load catches its
        // own exceptions.
        _ = Load();
        _timer.Tick += async (_, _) => await Load();
        _timer.Start();
        Unloaded += (_, _) => _timer.Stop();
    }

    /// <summary>
    /// Both helpers resolve application-wide resources by key; FindResource throws when the key is
    /// missing, and the cast fails if the resource has another type.
    /// </summary>
    private Style St(string k) => (Style)Application.Current.FindResource(k);
    private System.Windows.Media.Brush Br(string k) => (System.Windows.Media.Brush)Application.Current.FindResource(k);

    private void Build()
    {
        var root = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var stack = new StackPanel();

        // Stat cards
        var grid = new UniformGrid { Columns = 3, Margin = new Thickness(0,0,0,16) };
        grid.Children.Add(StatCard("CPU", _cpu));
        grid.Children.Add(StatCard("RAM", _mem));
        grid.Children.Add(StatCard("PLAYERS", _players));
        stack.Children.Add(grid);

        // Charts
        stack.Children.Add(ChartCard("CPU usage", "%", _cpuChart));
        stack.Children.Add(ChartCard("Memory", "MB", _memChart));
        stack.Children.Add(ChartCard("Players online", "", _playerChart));

        var note = new TextBlock { Text = "Updates every 5s · history kept while the agent runs", Style = St("Muted"),
            FontSize = 11, Margin = new Thickness(0,4,0,0) };
        stack.Children.Add(note);

        root.Content = stack;
        Content = root;
    }

    /// <summary>
    /// Restyles the caller's TextBlock in place and seeds it with a dash until the first Load fills
    /// it.
    /// </summary>
    private UIElement StatCard(string label, TextBlock value)
    {
        var card = new Border { Style = St("Card"), Margin = new Thickness(0,0,12,0) };
        var s = new StackPanel();
        s.Children.Add(new TextBlock { Text = label, Style = St("Eyebrow") });
        value.Style = St("DisplayXL");
        value.Text = "—";
        value.Margin = new Thickness(0,8,0,0);
        s.Children.Add(value);
        card.Child = s;
        return card;
    }

    private UIElement ChartCard(string label, string unit, Border chartHost)
    {
        var card = new Border { Style = St("Card"), Margin = new Thickness(0,0,0,14) };
        var s = new StackPanel();
        var head = new TextBlock { Style = St("Eyebrow"), Margin = new Thickness(0,0,0,12) };
        // With a unit the header reads e.g. "Memory (MB)"; the empty unit for players gives just
        // "Players online".
        head.Text = unit.Length > 0 ? $"{label} ({unit})" : label;
        s.Children.Add(head);
        // A fixed height guarantees Render sees a nonzero ActualHeight; only the width follows the
        // layout.
        chartHost.Height = 120;
        // Clip the canvas to this fixed-height box.
        chartHost.ClipToBounds = true;
        s.Children.Add(chartHost);
        card.Child = s;
        return card;
    }

    private async Task Load()
    {
        try
        {
            // Any exception from the fetch or from drawing lands in the empty catch below, leaving
            // the last shown values in place.
            var m = await AgentService.Current.GetMetricsAsync(_server.id);
            var hist = m?.history;
            if (hist != null && hist.Length > 0)
            {
                // The last history entry is taken as the current reading for the stat cards.
                var last = hist[^1];
                _cpu.Text = $"{last.cpuPct:0.0}%";
                _mem.Text = $"{last.memMb:0} MB";
                _players.Text = $"{last.players}";

                // CPU uses a fixed 0–100 scale; memory and players pass 0, so Render scales them
                // to their own largest sample.
                DrawChart(_cpuChart, System.Array.ConvertAll(hist, s => s.cpuPct), "LanrolorRed", 100);
                DrawChart(_memChart, System.Array.ConvertAll(hist, s => s.memMb), "LanrolorRed", 0);
                DrawChart(_playerChart, System.Array.ConvertAll(hist, s => (double)s.players), "Online", 0);
            }
            else
            {
                // A null response, null history or empty history resets the cards but leaves any
                // existing charts untouched.
                _cpu.Text = _mem.Text = "—";
                _players.Text = "0";
            }
        }
        catch { }
    }

    /// <summary>Renders an area + line chart into the border's Canvas child.</summary>
    private void DrawChart(Border host, double[] data, string brushKey, double fixedMax)
    {
        // A new canvas each call discards the previous drawing; Render then adds all shapes to it.
        var canvas = new Canvas();
        host.Child = canvas;

        // Register a render action for this chart, dispatched off Loaded + SizeChanged.
        void Render()
        {
            canvas.Children.Clear();
            double w = host.ActualWidth, h = host.ActualHeight;
            // Before layout the size is 0, so nothing is drawn until Loaded or SizeChanged calls
            // Render again.
            if (w <= 0 || h <= 0 || data.Length == 0) return;

            // With fixedMax 0 the scale starts at 1 and rises to the largest value, e.g. memory
            // samples 200, 850, 600 give max 850; all-zero data keeps max 1, drawing a flat line
            // at the bottom.
            double max = fixedMax > 0 ? fixedMax : 1;
            if (fixedMax <= 0) foreach (var v in data) if (v > max) max = v;
            if (max <= 0) max = 1;

            // Light grid lines
            for (int i = 0; i <= 2; i++)
            {
                // Three lines at the top, middle and bottom: for h 120 they sit at y 0, 60 and
                // 120.
                double y = h * i / 2.0;
                var line = new Line { X1 = 0, X2 = w, Y1 = y, Y2 = y,
                    Stroke = Br("Hairline"), StrokeThickness = 1, Opacity = 0.5 };
                canvas.Children.Add(line);
            }

            int n = data.Length;
            // Points span the full width: w 300 with 4 samples gives xStep 100 and x at 0, 100,
            // 200, 300; a single sample sits at x 0.
            double xStep = n > 1 ? w / (n - 1) : w;

            // Area fill (polygon under the line)
            var area = new Polygon { Fill = Br(brushKey), Opacity = 0.14 };
            var aPts = new PointCollection();
            // Data line (drawn on top)
            var dataLine = new Polyline { Stroke = Br(brushKey), StrokeThickness = 2 };
            var lPts = new PointCollection();

            // The polygon starts at the bottom-left corner, follows the data points and closes at
            // the bottom under the last point, shading the area below the line.
            aPts.Add(new Point(0, h));
            for (int i = 0; i < n; i++)
            {
                double x = i * xStep;
                // Values map into the height minus 3 px padding top and bottom: h 120, max 100,
                // value 50 gives 120 − 57 − 3 = 60; value 0 gives 117 and value 100 gives 3.
                double y = h - (data[i] / max * (h - 6)) - 3;
                lPts.Add(new Point(x, y));
                aPts.Add(new Point(x, y));
            }
            aPts.Add(new Point((n - 1) * xStep, h));

            dataLine.Points = lPts;
            area.Points = aPts;
            // The area is added before the line so the stroke draws over the fill.
            canvas.Children.Add(area);
            canvas.Children.Add(dataLine);
        }

        // Drop any existing registration first so re-drawing a chart
        // doesn't make Render run twice per event on next Load.
        host.Loaded -= ChartLoaded;
        host.SizeChanged -= ChartSized;

        // Per-host render action, looked up by the event handlers.
        _renderActions[host] = Render;
        host.Loaded += ChartLoaded;
        host.SizeChanged += ChartSized;
        // If host was already loaded before the data arrived, render now too —
        // otherwise the chart would stay blank until the user resized.
        if (host.IsLoaded) Render();
    }

    private void ChartLoaded(object sender, RoutedEventArgs e)
    {
        // Both handlers share the dictionary lookup; a sender with no registered action is
        // ignored.
        if (sender is Border b && _renderActions.TryGetValue(b, out var action)) action();
    }
    private void ChartSized(object sender, SizeChangedEventArgs e)
    {
        if (sender is Border b && _renderActions.TryGetValue(b, out var action)) action();
    }
}
