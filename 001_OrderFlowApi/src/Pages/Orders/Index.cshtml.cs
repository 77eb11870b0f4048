/*
 * Lists orders one page at a time, with each row showing the order and its displayed total.
 * OnGetAsync normalises the page number and asks the store for that page of matching orders plus
 * the full match count. The search is limited to the user's own customer unless the user is a
 * manager. Variant options choose case-sensitive search and how the page count is rounded. Each
 * order's total then comes from OrderService totals passed through Display.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using OrderFlow.Application;
using OrderFlow.Domain;

namespace OrderFlow.Api.Pages.Orders;

/// <summary>
/// Searchable, paginated order list, scoped by
/// <see cref="CurrentUser.CustomerId"/>: null for a manager,
/// which sees everything.
/// </summary>
[Authorize]
public class IndexModel : PageModel
{
    public const int PageSize = 10;

    private readonly IOrderFlowStore _store;
    private readonly OrderService _orders;
    private readonly VariantOptions _variant;
    private readonly PricingRules _rules;

    public IndexModel(
        IOrderFlowStore store, OrderService orders, VariantOptions variant, PricingRules rules)
    {
        _store = store;
        _orders = orders;
        _variant = variant;
        _rules = rules;
        PageNumber = 1;
        Rows = [];
    }

    public string? Q { get; set; }
    public int PageNumber { get; set; }
    /// <summary>Everything matching the query; drives the pager.</summary>
    public int Total { get; set; }
    public int TotalPages { get; set; }
    public List<Row> Rows { get; set; }

    public record Row(Order Order, decimal Total);

    /// <summary>
    /// First row number shown, e.g. page 3 gives (3-1)*10+1 = 21; 0 when nothing matches.
    /// </summary>
    public int From => Total == 0 ? 0 : (PageNumber - 1) * PageSize + 1;
    /// <summary>
    /// Capped at Total, so 23 matches on page 3 gives min(30, 23) = 23.
    /// </summary>
    public int To => Math.Min(PageNumber * PageSize, Total);

    public async Task OnGetAsync(string? q, [FromQuery(Name = "page")] int? page)
    {
        Q = q;
        // Null, zero or negative page values all become 1.
        PageNumber = Math.Max(1, page ?? 1);

        var user = CurrentUser.From(User);
        var (orders, total) = await _store.SearchOrdersAsync(
            user.IsManager ? null : user.CustomerId,
            q, _variant.OrderSearchCaseSensitive, PageNumber, PageSize);

        Total = total;
        // With 23 matches, flooring gives 2 pages and drops the partial last page, while ceiling
        // gives 3.
        TotalPages = _variant.PagerFloorsPageCount
            ? total / PageSize
            : (int)Math.Ceiling(total / (double)PageSize);

        // Totals are awaited one order at a time, so Rows keeps the store's ordering.
        foreach (var o in orders)
        {
            var totals = await _orders.TotalsAsync(o);
            var shown = Display.ShippingAndTotal(totals, _variant, _rules);
            Rows.Add(new Row(o, shown.Total));
        }
    }
}
