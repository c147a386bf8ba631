/*
 * Shows short notification cards in a registered panel, with a colored rail on the left chosen by
 * kind. Show hands the work to the host's dispatcher, and Pop builds the card, fades and slides it
 * in, then starts its own DispatcherTimer that fades the card out and removes it from the panel.
 * Several toasts can sit in the panel at once, each timed on its own. Until Register is called,
 * Show does nothing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace TorviLia.Services;

// === TOAST ===
// Transient notification. Toast.Show can be called from anywhere; the card is inserted
// into the registered ToastHost Panel and animated in/out. Auto-dismisses after a few
// seconds (longer for errors).
//
// Color variants by semantic type so the same toast looks the same across views.

public static class Toast
{
    public enum Kind { Info, Success, Warning, Error }

    private static Panel? _host;

    public static void Register(Panel host) => _host = host;

    // Thread-safe dispatch. Pop touches VisualTree + DispatcherTimer, which must run on UI thread.
    public static void Show(string message, Kind kind = Kind.Info)
    {
        // Copying the field to a local means the null check and the dispatch use the same panel
        // even if Register runs in between.
        var host = _host;
        if (host == null) return;
        // Invoke is synchronous, so a caller on a background thread waits until the card has been
        // added.
        host.Dispatcher.Invoke(() => Pop(host, message, kind));
    }

    private static void Pop(Panel host, string message, Kind kind)
    {
        // Info takes the default arm, which is a deeper red than the Error accent.
        Color accent = kind switch
        {
            Kind.Success => Color.FromRgb(0x3F, 0xCB, 0x6B),
            Kind.Warning => Color.FromRgb(0xF5, 0xB1, 0x2B),
            Kind.Error   => Color.FromRgb(0xE0, 0x3A, 0x3A),
            _            => Color.FromRgb(0xD1, 0x04, 0x04),
        };

        // The card starts fully transparent and 8 units above its slot, which are the starting
        // values of the fade and slide below.
        var card = new Border
        {
            Background      = new SolidColorBrush(Color.FromRgb(0x17, 0x17, 0x1C)),
            BorderBrush     = new SolidColorBrush(Color.FromRgb(0x2A, 0x2A, 0x32)),
            BorderThickness = new Thickness(1),
            CornerRadius    = new CornerRadius(10),
            Margin          = new Thickness(0, 0, 0, 10),
            Padding         = new Thickness(0),
            MinWidth        = 260,
            MaxWidth        = 380,
            Opacity         = 0,
            Effect          = new DropShadowEffect { Color = Colors.Black, BlurRadius = 24, ShadowDepth = 4, Opacity = 0.5 },
            RenderTransform = new TranslateTransform(0, -8),
        };

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var rail = new Border
        {
            Width = 4, CornerRadius = new CornerRadius(10, 0, 0, 10),
            Background = new SolidColorBrush(accent)
        };
        Grid.SetColumn(rail, 0);
        grid.Children.Add(rail);

        var tb = new TextBlock
        {
            Text = message,
            Foreground = new SolidColorBrush(Color.FromRgb(0xEC, 0xEC, 0xF0)),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(14, 12, 16, 12),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(tb, 1);
        grid.Children.Add(tb);

        card.Child = grid;
        host.Children.Add(card);

        var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180));
        var slide  = new DoubleAnimation(-8, 0, TimeSpan.FromMilliseconds(180)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
        card.BeginAnimation(UIElement.OpacityProperty, fadeIn);
        ((TranslateTransform)card.RenderTransform).BeginAnimation(TranslateTransform.YProperty, slide);

        // Errors stay for 6 seconds and the other kinds for 3.5 seconds. The count starts when the
        // card is added, not when the 180 ms fade-in ends.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(kind == Kind.Error ? 6 : 3.5) };
        timer.Tick += (_, _) =>
        {
            // The timer is stopped first so it ticks only once; otherwise it would start a new
            // fade-out on every interval.
            timer.Stop();
            var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(220));
            // The card stays in the panel until the 220 ms fade ends, and only then is it removed.
            fadeOut.Completed += (_, _) => host.Children.Remove(card);
            card.BeginAnimation(UIElement.OpacityProperty, fadeOut);
        };
        timer.Start();
    }
}
