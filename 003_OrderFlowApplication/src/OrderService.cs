/*
 * Runs the order lifecycle over an IOrderFlowStore: it builds a draft with merged lines, then
 * places it (stock check and decrement, confirmation email), pays it (invoice built from computed
 * totals), ships it, or cancels it (stock restored). Every mutator that takes an order id loads it
 * through RequireAsync, checks the current status, changes the loaded entities in memory and ends
 * with a single SaveChangesAsync. TotalsAsync joins the customer tier and PromoAppliesAsync with
 * PricingRules. IClock supplies every timestamp, and VariantOptions flags switch the stock, cancel
 * and promo rules.
 */
using OrderFlow.Domain;

namespace OrderFlow.Application;

/// <summary>
/// Order use cases. Variant-gated branches read <see cref="VariantOptions"/> at runtime.
/// </summary>
public sealed class OrderService
{
    /// <summary>
    /// Stock and status are changed directly on the loaded objects, and SaveChangesAsync is the
    /// only persistence call, so no separate update method is involved.
    /// </summary>
    private readonly IOrderFlowStore _store;
    private readonly IEmailSender _email;
    private readonly IClock _clock;
    /// <summary>
    /// Read in PlaceCoreAsync (SkipStockCheck), CancelAsync (CancelFromAnyStatus) and
    /// PromoAppliesAsync (PromoOnAnyOrder).
    /// </summary>
    private readonly VariantOptions _variant;
    private readonly PricingRules _rules;

    public OrderService(IOrderFlowStore store, IEmailSender email, IClock clock, VariantOptions variant, PricingRules rules)
    {
        _store = store;
        _email = email;
        _clock = clock;
        _variant = variant;
        _rules = rules;
    }

    /// <summary>The pricing parameters this service applies.</summary>
    public PricingRules Rules => _rules;

    // ----------------------------------------------------------- create / lines

    public async Task<Order> CreateAsync(
        int customerId,
        string? promoCode,
        IEnumerable<(int ProductId, int Quantity)> lines,
        bool validateQuantity,
        CancellationToken ct = default,
        bool saveDraft = true)
    {
        // The customer is resolved first, so an unknown customer id throws before any product
        // lookup or order construction.
        var customer = await _store.GetCustomerAsync(customerId, ct)
            ?? throw new NotFoundException("Customer not found.");

        // Reading the clock once makes CreatedAtUtc and the date and time inside Number agree
        // exactly.
        var now = _clock.UtcNow;
        // The promo code is normalised: "  spring " becomes "SPRING", and null, empty or
        // whitespace-only input becomes null.
        var order = new Order
        {
            CustomerId = customer.Id,
            Customer = customer,
            Status = OrderStatus.Draft,
            PromoCode = string.IsNullOrWhiteSpace(promoCode) ? null : promoCode.Trim().ToUpperInvariant(),
            CreatedAtUtc = now,
            Number = NewNumber(now),
        };
        // Lines are added in input order, and a repeated product id merges into one line. Any
        // throw here happens before Add, so the order is never handed to the store.
        foreach (var (productId, quantity) in lines)
            await AddLineCoreAsync(order, productId, quantity, validateQuantity, ct);

        _store.Add(order);
        // CreateAndPlaceAsync passes false, so the order is only registered with the store and the
        // placement's save commits it.
        if (saveDraft) await _store.SaveChangesAsync(ct);
        return order;
    }

    public async Task<Order> AddLineAsync(int orderId, int productId, int quantity, bool validateQuantity, CancellationToken ct = default)
    {
        var order = await RequireAsync(orderId, ct);
        // Only drafts accept lines. A placed order's stock has already been decremented for its
        // existing quantities.
        if (order.Status != OrderStatus.Draft)
            throw new DomainException("Lines can only be added to a draft order.");
        await AddLineCoreAsync(order, productId, quantity, validateQuantity, ct);
        await _store.SaveChangesAsync(ct);
        return order;
    }

    private async Task AddLineCoreAsync(Order order, int productId, int quantity, bool validateQuantity, CancellationToken ct)
    {
        // With validateQuantity false, zero and negative quantities pass through. For example,
        // adding -1 to an existing line of 3 leaves 2.
        if (validateQuantity && quantity < 1)
            throw new DomainException("Quantity must be at least 1.");

        // The product is fetched before the merge check, so an unknown product id throws even if
        // it would have merged.
        var product = await _store.GetProductAsync(productId, ct)
            ?? throw new NotFoundException("Product not found.");

        // Merging only raises Quantity. The existing line keeps the UnitPrice and ProductName it
        // was created with, so 3 plus 2 gives one line of 5.
        var line = order.Lines.FirstOrDefault(l => l.ProductId == productId);
        if (line is not null)
        {
            line.Quantity += quantity;
            return;
        }

        order.Lines.Add(new OrderLine
        {
            ProductId = product.Id,
            Product = product,
            ProductName = product.Name,
            UnitPrice = product.Price,
            Quantity = quantity,
        });
    }

    // -------------------------------------------------------------- place / pay

    public async Task<Order> PlaceAsync(int orderId, CancellationToken ct = default)
    {
        var order = await RequireAsync(orderId, ct);
        await PlaceCoreAsync(order, ct);
        await _store.SaveChangesAsync(ct);
        return order;
    }

    public async Task<Order> CreateAndPlaceAsync(int customerId, string? promoCode, IEnumerable<(int ProductId, int Quantity)> lines, CancellationToken ct = default)
    {
        // Always quantity-validated, regardless of the API quantity variant. The draft is saved only
        // with the placement, so an order that cannot be placed leaves nothing behind.
        var order = await CreateAsync(customerId, promoCode, lines, validateQuantity: true, ct, saveDraft: false);
        // Placement runs on the unsaved draft. Its guards and stock checks throw before
        // SaveChangesAsync is reached.
        await PlaceCoreAsync(order, ct);
        await _store.SaveChangesAsync(ct);
        return order;
    }

    private async Task PlaceCoreAsync(Order order, CancellationToken ct)
    {
        if (order.Status != OrderStatus.Draft)
            throw new DomainException("Only a draft order can be placed.");
        // The line count is checked after the status, so an empty non-draft order reports the
        // status error.
        if (order.Lines.Count == 0)
            throw new DomainException("An order needs at least one line before it can be placed.");

        // Each line is checked and decremented in the same pass. With stock 5, quantity 6 throws
        // and quantity 5 leaves 0. With SkipStockCheck, quantity 6 leaves -1.
        foreach (var line in order.Lines)
        {
            // The loaded Product navigation is used when present, and the store is queried only
            // when it is absent.
            var product = line.Product ?? await _store.GetProductAsync(line.ProductId, ct)
                ?? throw new NotFoundException("Product not found.");
            if (!_variant.SkipStockCheck && line.Quantity > product.Stock)
                throw new DomainException($"Not enough stock for {product.Name}: {product.Stock} available.");
            product.Stock -= line.Quantity;
        }

        // The status and PlacedAtUtc change only after every line has passed. PlacedAtUtc later
        // serves as the promo cutoff.
        order.Status = OrderStatus.Placed;
        order.PlacedAtUtc = _clock.UtcNow;

        // When no customer is found, the email is skipped without an error. The send happens
        // inside PlaceCoreAsync, before the caller's SaveChangesAsync.
        var customer = order.Customer ?? await _store.GetCustomerAsync(order.CustomerId, ct);
        if (customer is not null)
            await _email.SendAsync(customer.Email, $"Order {order.Number} confirmed",
                $"Dear {customer.Name}, your order {order.Number} has been placed.", ct);
    }

    public async Task<Order> PayAsync(int orderId, CancellationToken ct = default)
    {
        var order = await RequireAsync(orderId, ct);
        if (order.Status != OrderStatus.Placed)
            throw new DomainException("Only a placed order can be paid.");

        // Totals are computed while the status is still Placed. Promo eligibility is judged
        // against PlacedAtUtc, not the payment time.
        var totals = await TotalsAsync(order, ct);
        var paidAt = _clock.UtcNow;
        // Unlike TotalsAsync, this reads the Customer navigation directly with no store fallback.
        var customer = order.Customer!;
        order.Status = OrderStatus.Paid;
        order.PaidAtUtc = paidAt;
        // The invoice number drops the first three characters "OF-" of the order number, so it
        // keeps the same date, time and suffix. The name, address and amounts are written into the
        // invoice at payment time.
        order.Invoice = new Invoice
        {
            Number = "INV-" + order.Number[3..],
            IssuedAtUtc = paidAt,
            BillToName = customer.Name,
            BillToAddress = customer.FullAddress,
            Subtotal = totals.Subtotal,
            Discount = totals.Discount,
            Shipping = totals.Shipping,
            Net = totals.Net,
            Vat = totals.Vat,
            Total = totals.Total,
        };
        await _store.SaveChangesAsync(ct);
        return order;
    }

    public async Task<Order> ShipAsync(int orderId, CancellationToken ct = default)
    {
        var order = await RequireAsync(orderId, ct);
        // Shipping follows only payment: Draft or Placed orders must go through PayAsync first.
        if (order.Status != OrderStatus.Paid)
            throw new DomainException("Only a paid order can be shipped.");
        order.Status = OrderStatus.Shipped;
        order.ShippedAtUtc = _clock.UtcNow;
        await _store.SaveChangesAsync(ct);
        return order;
    }

    public async Task<Order> CancelAsync(int orderId, CancellationToken ct = default)
    {
        var order = await RequireAsync(orderId, ct);
        if (order.Status == OrderStatus.Cancelled)
            throw new DomainException("The order is already cancelled.");
        // Draft, Placed and Paid orders can always be cancelled. A Shipped order can be cancelled
        // only when CancelFromAnyStatus is on.
        if (order.Status == OrderStatus.Shipped && !_variant.CancelFromAnyStatus)
            throw new DomainException("A shipped order cannot be cancelled.");

        // Stock is restored only for statuses reached through PlaceCoreAsync, which decremented
        // it. A cancelled draft gives nothing back, and lines whose product can no longer be found
        // are skipped.
        if (order.Status is OrderStatus.Placed or OrderStatus.Paid or OrderStatus.Shipped)
            foreach (var line in order.Lines)
            {
                var product = line.Product ?? await _store.GetProductAsync(line.ProductId, ct);
                if (product is not null)
                    product.Stock += line.Quantity;
            }

        order.Status = OrderStatus.Cancelled;
        order.CancelledAtUtc = _clock.UtcNow;
        await _store.SaveChangesAsync(ct);
        return order;
    }

    // ------------------------------------------------------------------- promo

    /// <summary>
    /// Whether the order's promo code earns the discount: the code matches
    /// <see cref="PricingRules.PromoCode"/> and, unless <c>D14</c> lets it apply to
    /// any order, the customer has no other placed order before this one.
    /// </summary>
    public async Task<bool> PromoAppliesAsync(Order order, CancellationToken ct = default)
    {
        // The code is compared ignoring case. An order whose PromoCode is null does not match a
        // non-null rules code.
        if (!string.Equals(order.PromoCode, _rules.PromoCode, StringComparison.OrdinalIgnoreCase))
            return false;

        if (_variant.PromoOnAnyOrder)
            return true;

        // A placed order uses its placement time as the cutoff and a draft uses now. Excluding
        // order.Id keeps the order from counting itself. One earlier placed order gives a count of
        // 1, and the result is false.
        var cutoff = order.PlacedAtUtc ?? _clock.UtcNow;
        var earlierPlaced = await _store.CountPlacedOrdersAsync(order.CustomerId, order.Id, cutoff, ct);
        return earlierPlaced == 0;
    }

    /// <summary>Totals for the order's lines, customer tier and current promo eligibility.</summary>
    public async Task<OrderTotals> TotalsAsync(Order order, CancellationToken ct = default)
    {
        var customer = order.Customer ?? await _store.GetCustomerAsync(order.CustomerId, ct);
        // An unknown customer is priced at the Regular tier rather than throwing.
        var tier = customer?.Tier ?? CustomerTier.Regular;
        return Pricing.Calculate(order.Lines, tier, await PromoAppliesAsync(order, ct), _rules);
    }

    // ---------------------------------------------------------------- helpers

    public async Task<Order> RequireAsync(int orderId, CancellationToken ct = default)
        => await _store.GetOrderAsync(orderId, ct) ?? throw new NotFoundException("Order not found.");

    /// <summary>
    /// Builds "OF-" + yyyyMMdd + "-" + HHmmss + a two-digit value from 10 to 99, since the upper
    /// bound of Next is exclusive. That is 20 characters; at 14:05:09 with 37 the tail is
    /// "14050937".
    /// </summary>
    public static string NewNumber(DateTime utc)
        => $"OF-{utc:yyyyMMdd}-{utc:HHmmss}{Random.Shared.Next(10, 100)}";
}
