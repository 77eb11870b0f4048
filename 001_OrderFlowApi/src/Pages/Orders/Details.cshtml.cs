/*
 * Loads one order for the details page. It answers NotFound when the order is missing or the user
 * neither owns it nor is a manager. It then fills Shipping and Total by passing the order
 * service's totals through Display, so the D2 variant applies here too.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using OrderFlow.Application;
using OrderFlow.Domain;

namespace OrderFlow.Api.Pages.Orders;

/// <summary>One order; orders the user does not own are NotFound, as on the invoice page.</summary>
[Authorize]
public class DetailsModel : PageModel
{
    private readonly IOrderFlowStore _store;
    private readonly OrderService _orders;
    private readonly VariantOptions _variant;
    private readonly PricingRules _rules;

    public DetailsModel(IOrderFlowStore store, OrderService orders, VariantOptions variant, PricingRules rules)
    {
        _store = store;
        _orders = orders;
        _variant = variant;
        _rules = rules;
        // Keeps Order non-null until OnGetAsync replaces it.
        Order = new Order();
    }

    public Order Order { get; set; }
    public decimal Shipping { get; set; }
    public decimal Total { get; set; }

    public async Task<IActionResult> OnGetAsync(int id)
    {
        var order = await _store.GetOrderAsync(id);
        // Owns ignores SkipOrderOwnershipCheck, unlike CanSee, so no variant opens another
        // customer's order on this page.
        if (order is null || !CurrentUser.From(User).Owns(order)) return NotFound();

        Order = order;
        (Shipping, Total) = Display.ShippingAndTotal(await _orders.TotalsAsync(order), _variant, _rules);
        return Page();
    }
}
