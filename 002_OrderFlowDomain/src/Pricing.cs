/*
 * Derives order totals from a rule set: a subtotal, a tier discount above a threshold plus any
 * promo rate, flat shipping waived above a limit, then VAT on net plus shipping. Calculate chains
 * these steps and rounds the subtotal, discount and VAT to two places.
 */
namespace OrderFlow.Domain;

/// <summary>
/// All tunables in one place. Change the numbers here — everything derives from them,
/// so the discount/shipping/VAT rules adapt.
/// </summary>
public sealed class PricingRules
{
    public decimal DiscountThreshold { get; init; } = 1000m;
    public bool ThresholdInclusive { get; init; } = false;   // false: discount applies ABOVE the threshold
    public decimal RegularRate { get; init; } = 0.10m;
    public decimal VipRate { get; init; } = 0.15m;
    public string PromoCode { get; init; } = "WELCOME";
    public decimal PromoRate { get; init; } = 0.05m;
    public decimal ShippingFlat { get; init; } = 50m;
    public decimal FreeShippingThreshold { get; init; } = 2000m;
    public decimal VatRate { get; init; } = 0.20m;
}

public readonly record struct OrderTotals(decimal Subtotal, decimal Discount, decimal Shipping, decimal Net, decimal Vat, decimal Total);

public static class Pricing
{
    public static decimal Subtotal(IEnumerable<OrderLine> lines) =>
        lines.Sum(l => l.UnitPrice * l.Quantity);

    /// <summary>
    /// With the defaults, a subtotal of exactly 1000 gets no tier discount because 1000 &gt; 1000
    /// is false; with ThresholdInclusive set, it would.
    /// </summary>
    public static bool OverThreshold(decimal subtotal, PricingRules r) =>
        r.ThresholdInclusive ? subtotal >= r.DiscountThreshold : subtotal > r.DiscountThreshold;

    public static decimal DiscountRate(decimal subtotal, CustomerTier tier, bool promoApplies, PricingRules r)
    {
        var rate = OverThreshold(subtotal, r)
            ? (tier == CustomerTier.VIP ? r.VipRate : r.RegularRate) : 0m;
        // The promo rate adds to the tier rate, so a VIP over the threshold with the promo gets
        // 0.20; below the threshold the promo still applies alone.
        if (promoApplies) rate += r.PromoRate;
        return rate;
    }

    public static decimal ShippingFor(decimal amount, PricingRules r) =>
        amount <= 0 ? 0 : (amount > r.FreeShippingThreshold ? 0 : r.ShippingFlat);

    public static OrderTotals Calculate(IEnumerable<OrderLine> lines, CustomerTier tier, bool promoApplies, PricingRules r)
    {
        var subtotal = Round(Subtotal(lines.ToList()));
        var discount = Round(subtotal * DiscountRate(subtotal, tier, promoApplies, r));
        var net = subtotal - discount;
        var shipping = ShippingFor(net, r);
        // VAT is applied on the discounted amount PLUS shipping.
        var vat = Round((net + shipping) * r.VatRate);
        return new OrderTotals(subtotal, discount, shipping, net, vat, net + shipping + vat);
    }

    /// <summary>
    /// Halves round away from zero, so 0.125 becomes 0.13.
    /// </summary>
    public static decimal Round(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
}
