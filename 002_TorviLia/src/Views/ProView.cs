/*
 * Builds a scrollable upgrade page entirely in code: a title, a card of five localized feature
 * lines with dot markers, a hidden price area and a button that opens checkout in the browser.
 * Construction finishes at once; an unawaited pricing fetch may later reveal the price lines and
 * relabel the button.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TorviLia.Services;

namespace TorviLia.Views;

/// <summary>Page that outlines GSM Pro and links out to web checkout.</summary>
public class ProView : UserControl
{
    public ProView()
    {
        Build();
    }

    /// <summary>
    /// Both helpers look keys up in application resources and cast, so a missing key or a resource
    /// of another type throws while the page is built.
    /// </summary>
    private Style St(string k) => (Style)Application.Current.FindResource(k);
    private Brush Br(string k) => (Brush)Application.Current.FindResource(k);

    private void Build()
    {
        var root = new StackPanel { Margin = new Thickness(36, 28, 36, 28), MaxWidth = 640, HorizontalAlignment = HorizontalAlignment.Left };
        root.Children.Add(new TextBlock { Text = Loc.Current.T("pro.title"), Style = St("DisplayXL"), Margin = new Thickness(0, 0, 0, 6) });
        root.Children.Add(new TextBlock { Text = Loc.Current.T("setup.subtitle"), Style = St("Muted"), Margin = new Thickness(0, 0, 0, 24) });

        var card = new Border { Style = St("Card"), Padding = new Thickness(28) };
        var stack = new StackPanel();
        // Each key becomes one row: a 6×6 circle (radius 3, so round) beside the translated text.
        foreach (var k in new[] { "pro.web", "pro.unlimited", "pro.schedule", "pro.backups", "pro.webhooks" })
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 14) };
            row.Children.Add(new Border { Width = 6, Height = 6, CornerRadius = new CornerRadius(3), Background = Br("LanrolorRed"), Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center });
            row.Children.Add(new TextBlock { Text = Loc.Current.T(k), Style = St("Body") });
            stack.Children.Add(row);
        }

        // Price, filled in below from the server so it's always current.
        var priceText = new TextBlock { Style = St("DisplayXL"), FontSize = 30, Margin = new Thickness(0, 8, 0, 2), Visibility = Visibility.Collapsed };
        var priceSub = new TextBlock { Style = St("Muted"), FontSize = 12, Margin = new Thickness(0, 0, 0, 8), Visibility = Visibility.Collapsed };
        stack.Children.Add(priceText);
        stack.Children.Add(priceSub);

        var cta = new Button { Content = Loc.Current.T("pro.cta"), Style = St("PrimaryButton"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 12, 0, 0) };
        // UseShellExecute hands the address to the shell's default browser; any launch exception
        // is swallowed, so the click then does nothing visible.
        cta.Click += (_, _) => { try { Process.Start(new ProcessStartInfo("https://checkout.example/pro") { UseShellExecute = true }); } catch { } };
        stack.Children.Add(cta);
        card.Child = stack;
        root.Children.Add(card);

        // Pull the live price; if unset or the fetch fails, keep the static CTA.
        _ = LoadPricingAsync(priceText, priceSub, cta);

        Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    private async System.Threading.Tasks.Task LoadPricingAsync(TextBlock priceText, TextBlock priceSub, Button cta)
    {
        var p = await PricingService.FetchAsync();
        // A missing result, a disabled offer or a price of zero or below leaves the page as first
        // built.
        if (p == null || !p.enabled || p.price <= 0) return;

        var formatted = PricingService.Format(p);
        // Example: with allowSub true the heading is the formatted price plus " / month";
        // otherwise the formatted price alone.
        priceText.Text = p.allowSub ? $"{formatted} / month" : formatted;
        // Both flags pick pro.price.both, subscription only pro.price.sub, and every other case,
        // including neither flag, pro.price.once.
        priceSub.Text = p.allowSub && p.allowOnetime ? Loc.Current.T("pro.price.both")
            : p.allowSub ? Loc.Current.T("pro.price.sub")
            : Loc.Current.T("pro.price.once");
        priceText.Visibility = Visibility.Visible;
        priceSub.Visibility = Visibility.Visible;
        cta.Content = Loc.Current.T("pro.cta.buy");
    }
}
