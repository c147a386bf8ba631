/*
 * Checks that PricingService.Format places the decimal point by currency and shows a symbol or the
 * currency code, and that DiagLog drops its oldest 500 lines once it passes 2000.
 */
using System.Globalization;
using TorviLia.Services;
using Xunit;

namespace TorviLia.Tests;

public class PricingAndDiagTests
{
    [Theory]
    [InlineData(1999, "EUR", "19.99 €")]
    [InlineData(1999, "JPY", "1999 JPY")]
    [InlineData(1234, "CHF", "12.34 CHF")]
    public void Format_places_the_decimal_by_currency_and_shows_a_symbol_or_the_code(int price, string currency, string expected)
    {
        var culture = CultureInfo.CurrentCulture;
        // Invariant culture fixes the decimal separator to '.', so the expected strings hold on
        // any machine. The finally restores the previous culture.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try { Assert.Equal(expected, PricingService.Format(new ProPricing { price = price, currency = currency })); }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public void DiagLog_drops_the_oldest_500_lines_past_2000()
    {
        var log = DiagLog.Current;
        // The log is shared, so it may already hold lines. Writing until the count reaches 2000
        // puts it exactly at the limit.
        for (int i = 0; log.Snapshot().Count < 2000; i++) log.Write("test", "fill " + i);
        var before = log.Snapshot();
        log.Write("test", "the last line");
        var after = log.Snapshot();
        // One write past 2000 drops the oldest 500: 2001 - 500 = 1501, so the old line at index
        // 500 becomes the first.
        Assert.Equal(1501, after.Count);
        Assert.Equal(before[500], after[0]);
        Assert.EndsWith("the last line", after[^1]);
    }
}
