/*
 * Lets a user enter up to three product lines and place an order. GET loads products, loads
 * customers only for managers, and mints a one-time form token unless the duplicate-submit guard
 * is turned off. POST first consumes that token through SubmitGuard and then collects the
 * non-empty lines. It picks the customer and calls CreateAndPlaceAsync, redirecting to the new
 * order's details on success. Domain and not-found failures redisplay the form with fresh lists, a
 * fresh token and the error message.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using OrderFlow.Application;
using OrderFlow.Domain;

namespace OrderFlow.Api.Pages.Orders;

[Authorize]
public class NewModel : PageModel
{
    private readonly IOrderFlowStore _store;
    private readonly OrderService _orders;
    private readonly VariantOptions _variant;
    private readonly SubmitGuard _guard;

    public NewModel(
        IOrderFlowStore store, OrderService orders, VariantOptions variant, SubmitGuard guard)
    {
        _store = store;
        _orders = orders;
        _variant = variant;
        _guard = guard;
        Products = [];
        Customers = [];
        // Three empty line slots are the default until binding replaces them.
        ProductId = new int[3];
        Quantity = new int[3];
    }

    public List<Product> Products { get; set; }
    public List<Customer> Customers { get; set; }

    [BindProperty] public int? CustomerId { get; set; }
    [BindProperty] public string? PromoCode { get; set; }
    [BindProperty] public int[] ProductId { get; set; }
    [BindProperty] public int[] Quantity { get; set; }
    /// <summary>
    /// Minted by the GET form and consumed once by the POST, so the same
    /// order is not submitted twice.
    /// </summary>
    [BindProperty] public string? FormToken { get; set; }

    /// <summary>
    /// Shared by GET and the failed-POST path, because a redisplayed page needs its lists rebuilt.
    /// </summary>
    private async Task LoadAsync()
    {
        Products = await _store.SearchProductsAsync();
        if (User.IsInRole("manager"))
            Customers = await _store.GetCustomersAsync();
    }

    public async Task OnGetAsync()
    {
        await LoadAsync();
        FormToken = _variant.NoDuplicateSubmitGuard
            ? null
            : Guid.NewGuid().ToString("N");
    }

    public async Task<IActionResult> OnPostAsync()
    {
        var user = CurrentUser.From(User);

        // The token is consumed before any validation, so a replayed token, or a missing one when
        // the guard is on, redirects without placing an order.
        if (!_variant.NoDuplicateSubmitGuard && !_guard.TryConsume(FormToken))
        {
            TempData["Error"] = "This order has already been submitted.";
            return RedirectToPage("/Orders/Index");
        }

        var lines = new List<(int ProductId, int Quantity)>();
        for (var i = 0; i < ProductId.Length; i++)
        {
            // Slots with ProductId 0 or less are skipped, and a missing quantity becomes 0. For
            // example, ProductId [4,0,7] with Quantity [2] gives (4,2) and (7,0).
            if (ProductId[i] > 0)
                lines.Add((ProductId[i], i < Quantity.Length ? Quantity[i] : 0));
        }
        // Only managers use the posted CustomerId; other users always order for their own
        // customer. An absent id becomes 0.
        var customerId = user.IsManager ? CustomerId ?? 0 : user.CustomerId ?? 0;

        try
        {
            // An empty order is thrown as a DomainException so it takes the same redisplay path as
            // service errors.
            if (lines.Count == 0) throw new DomainException("Choose at least one product.");
            var order = await _orders.CreateAndPlaceAsync(customerId, PromoCode, lines);
            TempData["Flash"] = $"Order {order.Number} placed. " +
                                $"A confirmation e-mail has been sent to {order.Customer?.Email}.";
            return RedirectToPage("/Orders/Details", new { id = order.Id });
        }
        catch (Exception ex) when (ex is DomainException or NotFoundException)
        {
            TempData["Error"] = ex.Message;
            await LoadAsync();
            // The posted token was already consumed, so the redisplayed form needs a new one to
            // submit again.
            FormToken = _variant.NoDuplicateSubmitGuard
                ? null
                : Guid.NewGuid().ToString("N");
            return Page();
        }
    }
}
