using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace TorviLia.Services;

// === MODAL LAYER ===
// Semi-transparent backdrop with centered card that follows the Lanrolor style.
//
// MainWindow registers the host (the ModalHost Panel that spans both rows of the main grid
// above the ContentHost, so modals draw over the page and the custom title bar).
//
// Close on backdrop click, on the ✕ button, or via the card's own buttons.

public static class Modal
{
    /// <summary>
    /// Null until Register runs; while it is null, Present and Close return without doing anything,
    /// so modals are dropped silently.
    /// </summary>
    private static Panel? _host;

    public static void Register(Panel host) => _host = host;

    // Styles and brushes are looked up in the application resources.
    private static Style? St(string key) => Application.Current.TryFindResource(key) as Style;
    /// <summary>
    /// Falls back to gray so a missing resource key still draws something instead of leaving the
    /// brush unset.
    /// </summary>
    private static Brush  Br(string key) => (Application.Current.TryFindResource(key) as Brush) ?? Brushes.Gray;

    // === Confirm(title, message, confirmLabel, cancelLabel, callback, critical?)
    // Two buttons, the right one closes the modal and calls onConfirm.
    public static void Confirm(string title, string message,
                               string confirmLabel, string cancelLabel,
                               Action onConfirm, bool critical = false)
    {
        var content = new StackPanel();
        content.Children.Add(new TextBlock
        {
            Text = message, Foreground = Br("TextMuted"), FontSize = 13.5,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,0,0,22), LineHeight = 20
        });

        var btns = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
                                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        var cancel  = new Button { Content = cancelLabel, Style = St("GhostButton"), Margin = new Thickness(0,0,10,0) };
        var confirm = new Button { Content = confirmLabel, Style = St("PrimaryButton") };
        btns.Children.Add(cancel);
        btns.Children.Add(confirm);
        content.Children.Add(btns);

        // The close action from BuildCard is not needed here because the buttons call Close
        // directly.
        var card = BuildCard(title, content, critical, out _);
        cancel.Click  += (_, _) => Close(card);
        // Close runs first, so the fade-out starts even if onConfirm throws or opens another modal
        // over this one.
        confirm.Click += (_, _) => { Close(card); onConfirm(); };
        // Cancel, the ✕ button and a backdrop click all close without calling onConfirm.
        Present(card, dismissable: true);
    }

    // === Custom(title, content)
    // Generic card when it doesn't fit the confirm pattern.
    // Returns the card and a close action so the caller can close manually.
    public static (Border card, Action close) Custom(string title, UIElement content, bool critical = false)
    {
        Action askClose;
        var card  = BuildCard(title, content, critical, out askClose);
        // The returned close action may run after the user has already dismissed the card; Close
        // then finds no parent and returns.
        Present(card, dismissable: true);   // user may close via backdrop click
        return (card, askClose);
    }

    // === Internals ===

    private static Border BuildCard(string title, UIElement content, bool critical, out Action requestClose)
    {
        var stack = new StackPanel { Margin = new Thickness(26) };

        // Header: left gem rail + title, right ✕ close
        var header = new Grid { Margin = new Thickness(0,0,0,16) };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var titleRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
                                        VerticalAlignment = System.Windows.VerticalAlignment.Center };
        titleRow.Children.Add(new Border
        {
            Width = 4, Height = 20, CornerRadius = new CornerRadius(2),
            Background = critical ? new SolidColorBrush(Color.FromRgb(0xE0, 0x3A, 0x3A)) : Br("RedRail"),
            Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        });
        titleRow.Children.Add(new TextBlock
        {
            Text = title, Foreground = Br("Text"), FontSize = 17, FontWeight = FontWeights.SemiBold,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        });
        Grid.SetColumn(titleRow, 0);
        header.Children.Add(titleRow);

        var closeBtn = new Button
        {
            Width = 30, Height = 30, Content = "✕",
            Foreground = Br("TextMuted"), Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0), Cursor = System.Windows.Input.Cursors.Hand,
            FontSize = 15, VerticalAlignment = System.Windows.VerticalAlignment.Top,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right
        };
        closeBtn.Template = BuildCloseButtonTemplate();
        Grid.SetColumn(closeBtn, 1);
        header.Children.Add(closeBtn);

        stack.Children.Add(header);
        stack.Children.Add(content);

        var card = new Border
        {
            Background      = new SolidColorBrush(Color.FromRgb(0x15,0x15,0x1A)),
            BorderBrush     = Br("Hairline"),
            BorderThickness = new Thickness(1),
            CornerRadius    = new CornerRadius(14),
            MinWidth        = 420,
            MaxWidth        = 520,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment   = System.Windows.VerticalAlignment.Center,
            Child           = stack,
            Effect          = new DropShadowEffect
            {
                Color = Colors.Black, BlurRadius = 40, ShadowDepth = 8, Opacity = 0.6
            }
        };

        // Stops clicks inside the card from bubbling to backdrop dismissal
        card.MouseLeftButtonDown += (_, e) => e.Handled = true;

        // The card is the handle for closing; Close walks from it to the backdrop it sits in.
        requestClose = () => Close(card);
        closeBtn.Click += (_, _) => Close(card);
        return card;
    }

    // Close button template - transparent rounded border that turns a lighter tint
    // with a white foreground on mouse over.
    private static ControlTemplate BuildCloseButtonTemplate()
    {
        var tpl = new ControlTemplate(typeof(Button));

        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        border.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        // The name lets the mouse-over trigger target this border's background through its
        // TargetName.
        border.Name = "bg";

        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty,   System.Windows.VerticalAlignment.Center);
        border.AppendChild(content);

        tpl.VisualTree = border;

        var trig = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        trig.Setters.Add(new Setter(Border.BackgroundProperty,
            new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x2A, 0x2A, 0x33)), "bg"));
        // With no TargetName this sets the button's own Foreground, which the ContentPresenter
        // passes on to the ✕ glyph.
        trig.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
        tpl.Triggers.Add(trig);

        return tpl;
    }

    private static void Present(Border card, bool dismissable = false)
    {
        // With no host the card is never shown and Close on it will not find a parent.
        if (_host == null) return;

        // Backdrop hosts the card, which centers itself
        var backdrop = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0xB0, 0x00, 0x00, 0x00)),
            Child      = card,
            Opacity    = 0
        };
        if (dismissable)
        {
            // The card marks its own left clicks as handled, so only clicks on the bare dim area
            // get here. The source check is a second guard.
            backdrop.MouseLeftButtonDown += (_, e) =>
            {
                // Only the backdrop itself, not a click that reached the card first
                if (e.OriginalSource == backdrop || e.Source == backdrop) Close(card);
            };
        }

        // Each modal gets its own backdrop, so stacked modals layer in the order they were opened
        // and close one at a time.
        _host.Children.Add(backdrop);
        _host.Visibility = Visibility.Visible;

        // Quick fade-in
        var fade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(160));
        backdrop.BeginAnimation(UIElement.OpacityProperty, fade);
        // Card scales up a touch
        card.RenderTransformOrigin = new Point(0.5, 0.5);
        var sc  = new ScaleTransform(0.96, 0.96);
        // A new transform is set each time, so the scale animation never shares a transform with
        // anything else.
        card.RenderTransform = sc;
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        sc.BeginAnimation(ScaleTransform.ScaleXProperty,
            new DoubleAnimation(0.96, 1, TimeSpan.FromMilliseconds(160)) { EasingFunction = ease });
        sc.BeginAnimation(ScaleTransform.ScaleYProperty,
            new DoubleAnimation(0.96, 1, TimeSpan.FromMilliseconds(160)) { EasingFunction = ease });
    }

    /// <summary>
    /// Calling this a second time on the same card starts another fade; the second Remove then
    /// finds nothing, which is harmless.
    /// </summary>
    private static void Close(Border card)
    {
        var host = _host;
        if (host == null) return;

        // Find the backdrop (parent of the card)
        if (card.Parent is not Border backdrop) return;

        // Disabled at once, so a second click on a card that is fading out (a double-click on
        // confirm) does nothing.
        backdrop.IsEnabled = false;
        var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(140));
        fade.Completed += (_, _) =>
        {
            // The backdrop stays in the tree until the 140 ms fade ends.
            host.Children.Remove(backdrop);
            // The host is hidden only when the last modal is gone, so closing one of two stacked
            // modals keeps the layer visible.
            if (host.Children.Count == 0) host.Visibility = Visibility.Collapsed;
        };
        backdrop.BeginAnimation(UIElement.OpacityProperty, fade);
    }
}
