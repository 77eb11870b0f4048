/*
 * Checks Pricing.Calculate against a table of orders: each row becomes one line priced at the
 * subtotal, and the returned discount, shipping, net, VAT and total are compared with the row.
 */
using OrderFlow.Domain;

namespace OrderFlow.Tests;

public class PricingTests
{
    /// <summary>
    /// Amounts are doubles because attribute arguments cannot be decimal; in each row VAT is 20% of
    /// net plus shipping, e.g. (2200 − 220 + 50) × 0.2 = 406.
    /// </summary>
    [Theory]
    [InlineData(1000.00, CustomerTier.Regular, false, false, 0, 50, 210.00, 1260.00)]     // not at the threshold
    [InlineData(1000.00, CustomerTier.Regular, false, true, 100.00, 50, 190.00, 1140.00)] // at it when inclusive (D1)
    [InlineData(1000.30, CustomerTier.Regular, false, false, 100.03, 50, 190.05, 1140.32)] // above it: 10%
    [InlineData(1000.30, CustomerTier.VIP, false, false, 150.05, 50, 180.05, 1080.30)]     // VIP 15%, 150.045 rounds up
    [InlineData(500.00, CustomerTier.Regular, true, false, 25.00, 50, 105.00, 630.00)]     // promo alone below it
    [InlineData(2200.00, CustomerTier.Regular, true, false, 330.00, 50, 384.00, 2304.00)]  // promo added to the tier rate
    [InlineData(2200.00, CustomerTier.Regular, false, false, 220.00, 50, 406.00, 2436.00)] // net 1980: still shipping
    [InlineData(2300.00, CustomerTier.Regular, false, false, 230.00, 0, 414.00, 2484.00)]  // net 2070: free shipping
    public void Totals_follow_the_rules(double subtotal, CustomerTier tier, bool promo, bool inclusive,
        double discount, double shipping, double vat, double total)
    {
        // A single line at quantity 1 makes the subtotal equal the row's amount.
        var lines = new[] { new OrderLine { UnitPrice = (decimal)subtotal, Quantity = 1 } };
        var t = Pricing.Calculate(lines, tier, promo, new PricingRules { ThresholdInclusive = inclusive });

        Assert.Equal((decimal)discount, t.Discount);
        Assert.Equal((decimal)shipping, t.Shipping);
        // Net is not in the row, so it is checked as subtotal minus discount.
        Assert.Equal(t.Subtotal - t.Discount, t.Net);
        Assert.Equal((decimal)vat, t.Vat);
        Assert.Equal((decimal)total, t.Total);
    }
}
