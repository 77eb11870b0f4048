/*
 * Renders the invoice already issued for an order. OnGetAsync loads the order and answers NotFound
 * both when it is missing and when the current user does not own it. An order without an invoice
 * redirects to its details page with an error message. Otherwise, variant options decide whether
 * bill-to details come from the invoice snapshot or the customer's current record, and whether the
 * issue time is printed in UTC or the server's local time.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using OrderFlow.Application;
using OrderFlow.Domain;

namespace OrderFlow.Api.Pages.Orders;

[Authorize]
public class InvoiceModel : PageModel
{
    private readonly IOrderFlowStore _store;
    private readonly VariantOptions _variant;

    public InvoiceModel(IOrderFlowStore store, VariantOptions variant)
    {
        _store = store;
        _variant = variant;
        // Non-null defaults so the properties hold values before the handler fills them.
        Order = new Order();
        Invoice = new Invoice();
        BillToName = "";
        BillToAddress = "";
        IssuedText = "";
    }

    public Order Order { get; set; }
    public Invoice Invoice { get; set; }

    /// <summary>Taken from the invoice, or from the customer's live record.</summary>
    public string BillToName { get; set; }
    public string BillToAddress { get; set; }
    public string IssuedText { get; set; }
    /// <summary>
    /// Lets the view switch to the legacy template.
    /// </summary>
    public bool Legacy => _variant.InvoiceLegacyTemplate;

    public async Task<IActionResult> OnGetAsync(int id)
    {
        var order = await _store.GetOrderAsync(id);
        if (order is null) return NotFound();

        var user = CurrentUser.From(User);
        // Another customer's order gets the same NotFound as a missing one.
        if (!user.Owns(order))
            return NotFound();

        if (order.Invoice is null)
        {
            TempData["Error"] = "No invoice has been issued for this order yet.";
            return RedirectToPage("/Orders/Details", new { id });
        }

        Order = order;
        Invoice = order.Invoice;
        // Live mode reads order.Customer, so it relies on GetOrderAsync having loaded the
        // customer; the ! only silences the compiler's null warning.
        BillToName = _variant.InvoiceReadsLiveAddress ? order.Customer!.Name : Invoice.BillToName;
        BillToAddress = _variant.InvoiceReadsLiveAddress
            ? order.Customer!.FullAddress
            : Invoice.BillToAddress;
        // UTC, or the server's local time zone.
        IssuedText = _variant.InvoiceShowsLocalTime
            ? Invoice.IssuedAtUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm")
            : Invoice.IssuedAtUtc.ToString("yyyy-MM-dd HH:mm") + " UTC";
        return Page();
    }
}
