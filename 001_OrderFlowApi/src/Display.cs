using OrderFlow.Application;
using OrderFlow.Domain;

namespace OrderFlow.Api;

public static class Display
{
    /// <summary>The shipping and total the pages show; with D2 the shipping is judged on the subtotal.</summary>
    public static (decimal Shipping, decimal Total) ShippingAndTotal(OrderTotals totals, VariantOptions variant, PricingRules rules)
    {
        if (!variant.ShippingBadgeOnSubtotal) return (totals.Shipping, totals.Total);
        var shipping = Pricing.ShippingFor(totals.Subtotal, rules);
        var vat = Pricing.Round((totals.Net + shipping) * rules.VatRate);
        return (shipping, totals.Net + shipping + vat);
    }
}
