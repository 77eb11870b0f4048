/*
 * Maps the JSON API under /api: cookie login and logout, anonymous product search, customer
 * profile reads and address edits, and the order lifecycle (create, add line, place, pay, ship,
 * cancel, invoice). Most order handlers read the caller with CurrentUser.From, load the order
 * through OrderService.RequireAsync, check CanSee or Owns, then hand the step to OrderService and
 * render the result through ToDto. The injected VariantOptions changes several behaviours:
 * case-sensitive order search, quantity validation, whether invoices use the live customer
 * address, and whether money is computed in double. Endpoints with DomainErrorFilter turn domain
 * exceptions into JSON 400, 404 or 403 responses.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.EntityFrameworkCore;
using OrderFlow.Application;
using OrderFlow.Domain;
using OrderFlow.Infrastructure;

namespace OrderFlow.Api;

public static class ApiEndpoints
{
    /// <summary>JSON API: login, products, orders, customers.</summary>
    public static void MapApi(this WebApplication app)
    {
        // Routes below are relative to this group, so "/orders" is served at /api/orders.
        var api = app.MapGroup("/api");

        // ----- Auth (cookie) -----
        //
        // Two endpoints. POST /api/auth/login checks the password against the
        // account's stored hash and signs in with the cookie scheme on
        // success. POST /api/auth/logout clears the cookie.
        api.MapPost("/auth/login", async (LoginRequest req, HttpContext http, OrderFlowDbContext db) =>
        {
            // FirstOrDefaultAsync yields null when no account has this exact username.
            var user = await db.Users.FirstOrDefaultAsync(u => u.Username == req.Username);
            // An unknown user and a wrong password take the same branch and get the same 401 body.
            if (user is null || !user.VerifyPassword(req.Password))
            {
                // Don't even challenge w/ a redirect; the client wants 401/JSON.
                return Results.Json(new { error = "Invalid username or password." }, statusCode: 401);
            }

            // SignInAsync issues the cookie carrying the claims from Principal; it needs a handler
            // registered under the "Cookies" scheme name.
            await http.SignInAsync("Cookies", Principal(user));
            // The body echoes Role and CustomerId so the client can tell account kinds apart;
            // CustomerId is null for accounts with no customer.
            return Results.Ok(new { user.Username, user.Role, user.CustomerId });
        }).AllowAnonymous();

        api.MapPost("/auth/logout", async (HttpContext http) =>
        {
            // Clears the cookie for the same scheme; the reply is 204 with no body.
            await http.SignOutAsync("Cookies");
            return Results.NoContent();
        }).RequireAuthorization();

        // ----- Products (browse - anonymous) -----
        api.MapGet("/products", async (string? q, IOrderFlowStore store) =>
        {
            var products = await store.SearchProductsAsync(q);
            return Results.Ok(products.Select(ProductDto.From));
        }).AllowAnonymous();

        // ----- Customers (manager-only) -----
        api.MapGet("/customers", async (IOrderFlowStore store) =>
        {
            var customers = await store.GetCustomersAsync();
            return Results.Ok(customers.Select(CustomerDto.From));
        }).RequireAuthorization("Manager");

        // Owner sees their own profile; Manager sees anyone.
        api.MapGet("/customers/{id:int}", async (int id, HttpContext http, IOrderFlowStore store) =>
        {
            var me = CurrentUser.From(http.User);
            // Non-managers may read only their own record; an account whose CustomerId is null
            // never equals id and gets 403. The check runs before the lookup, so a non-manager
            // gets 403, not 404, for an id that does not exist.
            if (!me.IsManager && me.CustomerId != id) return Results.Forbid();

            var c = await store.GetCustomerAsync(id);
            return c is null ? NotFound("Customer not found.") : Results.Ok(CustomerDto.From(c));
        }).RequireAuthorization();

        // Owner edits their own address; Manager edits anyone's.
        api.MapPut("/customers/{id:int}/address", async (int id, AddressRequest req, HttpContext http, IOrderFlowStore store) =>
        {
            var me = CurrentUser.From(http.User);
            if (!me.IsManager && me.CustomerId != id) return Results.Forbid();

            var c = await store.GetCustomerAsync(id);
            if (c is null) return NotFound("Customer not found.");
            // Null fields become empty strings and all three are overwritten, so omitting a field
            // in the request clears its stored value instead of keeping it.
            c.Address = (req.Address ?? "").Trim();
            c.City = (req.City ?? "").Trim();
            c.Country = (req.Country ?? "").Trim();
            // c came from the same store, so this save writes the three assignments above.
            await store.SaveChangesAsync();
            return Results.Ok(CustomerDto.From(c));
        }).RequireAuthorization();

        // ----- Orders -----

        api.MapGet("/orders", async (string? q, int? page, int? pageSize, HttpContext http, IOrderFlowStore store, OrderService orders, VariantOptions variant) =>
        {
            var me = CurrentUser.From(http.User);
            // A page below 1 becomes 1.
            var p = Math.Max(1, page ?? 1);
            // Size defaults to 10 and is clamped to 1..50, e.g. pageSize=200 gives 50 and
            // pageSize=0 gives 1.
            var ps = Math.Clamp(pageSize ?? 10, 1, 50);
            // Managers pass a null scope and search every customer's orders; other users are
            // scoped by their own CustomerId.
            int? scopeCustomerId = me.IsManager ? null : me.CustomerId;
            var (rows, total) = await store.SearchOrdersAsync(scopeCustomerId, q, variant.OrderSearchCaseSensitive, p, ps);
            var dtos = new List<OrderDto>();
            // Rows are converted one by one because each ToDto awaits two service calls.
            foreach (var row in rows) dtos.Add(await ToDto(row, orders, variant));
            // Page count is the ceiling of total over size, e.g. total 21 with size 10 gives 3,
            // and total 0 gives 0.
            return Results.Ok(new PageDto<OrderDto>(dtos, p, ps, total, (int)Math.Ceiling(total / (double)ps)));
        }).RequireAuthorization();

        // Returns 201 Created with a Location header for the new order.
        api.MapPost("/orders", async (CreateOrderRequest req, HttpContext http, OrderService orders, VariantOptions variant) =>
        {
            var me = CurrentUser.From(http.User);

            int customerId;
            if (me.IsManager)
            {
                // A manager must name the customer; without customerId the reply is 400.
                if (!req.CustomerId.HasValue) return BadRequest("customerId is required.");
                customerId = req.CustomerId.Value;
            }
            else
            {
                // For non-managers the customer comes from the claim, so any customerId in the
                // request body is ignored.
                customerId = me.CustomerId!.Value;
            }

            // A missing Lines list becomes empty, so CreateAsync receives no lines.
            var lines = (req.Lines ?? new()).Select(l => (l.ProductId, l.Quantity));
            // Quantity validation is on unless ApiSkipsQuantityValidation is set.
            var created = await orders.CreateAsync(customerId, req.PromoCode, lines, validateQuantity: !variant.ApiSkipsQuantityValidation);
            var dto = await ToDto(created, orders, variant);
            // The Location header points at the GET /api/orders/{id} route below.
            return Results.Created($"/api/orders/{created.Id}", dto);
        }).RequireAuthorization().WithSummary("Create a draft order").AddEndpointFilter<DomainErrorFilter>();

        api.MapGet("/orders/{id:int}", async (int id, HttpContext http, OrderService orders, VariantOptions variant) =>
        {
            var me = CurrentUser.From(http.User);
            var order = await orders.RequireAsync(id);
            // Reads go through CanSee, which also takes the variant; the mutating endpoints use
            // Owns instead.
            if (!me.CanSee(order, variant)) return Results.Forbid();
            var dto = await ToDto(order, orders, variant);
            return Results.Ok(dto);
        }).RequireAuthorization().AddEndpointFilter<DomainErrorFilter>();

        api.MapPost("/orders/{id:int}/lines", async (int id, LineRequest req, HttpContext http, OrderService orders, VariantOptions variant) =>
        {
            var me = CurrentUser.From(http.User);
            var order = await orders.RequireAsync(id);
            if (!me.Owns(order)) return Results.Forbid();
            // Ownership was checked on the loaded order; AddLineAsync works from the id and
            // returns the updated order that is rendered.
            order = await orders.AddLineAsync(id, req.ProductId, req.Quantity, validateQuantity: !variant.ApiSkipsQuantityValidation);
            var dto = await ToDto(order, orders, variant);
            return Results.Ok(dto);
        }).RequireAuthorization().WithSummary("Add a line to a draft order").AddEndpointFilter<DomainErrorFilter>();

        api.MapPost("/orders/{id:int}/place", async (int id, HttpContext http, OrderService orders, VariantOptions variant) =>
        {
            var me = CurrentUser.From(http.User);
            var existing = await orders.RequireAsync(id);
            if (!me.Owns(existing)) return Results.Forbid();
            // Any DomainException from PlaceAsync is turned into a 400 by the endpoint filter.
            var placed = await orders.PlaceAsync(id);
            var dto = await ToDto(placed, orders, variant);
            return Results.Ok(dto);
        }).RequireAuthorization().WithSummary("Place a draft order").AddEndpointFilter<DomainErrorFilter>();

        api.MapPost("/orders/{id:int}/pay", async (int id, HttpContext http, OrderService orders, VariantOptions variant) =>
        {
            var me = CurrentUser.From(http.User);
            var existing = await orders.RequireAsync(id);
            if (!me.Owns(existing)) return Results.Forbid();
            // Per the endpoint summary, paying is the step that issues the invoice that GET
            // /invoice reads.
            var paid = await orders.PayAsync(id);
            var dto = await ToDto(paid, orders, variant);
            return Results.Ok(dto);
        }).RequireAuthorization().WithSummary("Pay a placed order (issues the invoice)").AddEndpointFilter<DomainErrorFilter>();

        api.MapPost("/orders/{id:int}/ship", async (int id, OrderService orders, VariantOptions variant) =>
        {
            // There is no per-user check here: only the Manager policy limits access, and
            // ShipAsync loads the order by id itself.
            var dto = await ToDto(await orders.ShipAsync(id), orders, variant);
            return Results.Ok(dto);
        }).RequireAuthorization("Manager").WithSummary("Ship a paid order (manager)").AddEndpointFilter<DomainErrorFilter>();

        // ExcludeFromDescription keeps this route out of the endpoint metadata used for API
        // descriptions; it is still routed and authorized like the others.
        api.MapPost("/orders/{id:int}/cancel", async (int id, HttpContext http, OrderService orders, VariantOptions variant) =>
        {
            var me = CurrentUser.From(http.User);
            var existing = await orders.RequireAsync(id);
            if (!me.Owns(existing)) return Results.Forbid();
            var cancelled = await orders.CancelAsync(id);
            var dto = await ToDto(cancelled, orders, variant);
            return Results.Ok(dto);
        }).RequireAuthorization().ExcludeFromDescription().AddEndpointFilter<DomainErrorFilter>();

        api.MapGet("/orders/{id:int}/invoice", async (int id, HttpContext http, OrderService orders, VariantOptions variant) =>
        {
            var me = CurrentUser.From(http.User);
            var order = await orders.RequireAsync(id);
            if (!me.CanSee(order, variant)) return Results.Forbid();
            // An order with no invoice issued yet gets 404 from the local helper.
            if (order.Invoice is null) return NotFound("No invoice has been issued for this order.");

            var inv = order.Invoice;
            // With InvoiceReadsLiveAddress the name and address come from the customer's current
            // record, so a later address edit changes what an existing invoice shows; otherwise
            // the snapshot stored on the invoice is used.
            var address = variant.InvoiceReadsLiveAddress ? order.Customer.FullAddress : inv.BillToAddress;
            var name = variant.InvoiceReadsLiveAddress ? order.Customer.Name : inv.BillToName;
            // Totals are rebuilt from the invoice's stored amounts, not recomputed by
            // OrderService.
            var totals = new OrderTotals(inv.Subtotal, inv.Discount, inv.Shipping, inv.Net, inv.Vat, inv.Total);
            return Results.Ok(new InvoiceDto(inv.Number, inv.IssuedAtUtc, order.Number, name, address, Lines(order, variant), Totals(order, totals, variant)));
        }).RequireAuthorization().WithSummary("Invoice of a paid or shipped order").AddEndpointFilter<DomainErrorFilter>();
    }

    /// <summary>Not-found response: status 404, body {"error": message}.</summary>
    static IResult NotFound(string message) => Results.Json(new { error = message }, statusCode: 404);

    /// <summary>Validation response: status 400, body {"error": message}.</summary>
    static IResult BadRequest(string message) => Results.Json(new { error = message }, statusCode: 400);

    /// <summary>Build the cookie principal the login signs in with: name + role claims,
    /// plus a customerId claim when the account belongs to a customer.</summary>
    public static ClaimsPrincipal Principal(UserAccount user)
    {
        var claims = new List<Claim>
        {
            new(ClaimTypes.Name, user.Username),
            new(ClaimTypes.Role, user.Role)
        };
        // Accounts without a customer get no customerId claim at all; the value is stored as a
        // string.
        if (user.CustomerId.HasValue) claims.Add(new Claim("customerId", user.CustomerId.Value.ToString()));
        // Giving ClaimsIdentity a non-empty authentication type makes IsAuthenticated true for the
        // signed-in user.
        return new ClaimsPrincipal(new ClaimsIdentity(claims, "Cookies"));
    }

    public static async Task<OrderDto> ToDto(Order o, OrderService orders, VariantOptions variant)
    {
        // Totals and promo status come from OrderService for every DTO, including those built
        // after each state change.
        var totals = await orders.TotalsAsync(o);
        var promoApplies = await orders.PromoAppliesAsync(o);
        // Customer?.Name falls back to an empty string when the Customer navigation is null.
        return new OrderDto(o.Id, o.Number, o.CustomerId, o.Customer?.Name ?? "", o.Status.ToString(), o.PromoCode, promoApplies, o.CreatedAtUtc, o.PlacedAtUtc, o.PaidAtUtc, o.ShippedAtUtc, o.CancelledAtUtc, Lines(o, variant), Totals(o, totals, variant));
    }

    static List<LineDto> Lines(Order o, VariantOptions variant) =>
        o.Lines.Select(l => new LineDto(l.ProductId, l.ProductName, l.UnitPrice, l.Quantity, variant.ApiMoneyArithmeticInDouble ? (double)l.UnitPrice * l.Quantity : (double)l.LineTotal)).ToList();

    static TotalsDto Totals(Order o, OrderTotals t, VariantOptions variant)
    {
        // Decimal path: the OrderTotals values pass through unchanged and are only cast to double.
        if (!variant.ApiMoneyArithmeticInDouble)
        {
            return new TotalsDto(
                Subtotal: (double)t.Subtotal, Discount: (double)t.Discount, Shipping: (double)t.Shipping, Net: (double)t.Net, Vat: (double)t.Vat, Total: (double)t.Total);
        }
        // Do the same arithmetic in double.
        double subtotal = 0.0;
        // The subtotal is rebuilt from the lines in double, not taken from t.Subtotal.
        foreach (var l in o.Lines) subtotal += (double)l.UnitPrice * l.Quantity;
        // The discount is reapplied as a ratio of the decimal totals, e.g. Discount 10 on Subtotal
        // 100 gives 0.1; a zero subtotal yields 0 and avoids dividing by zero.
        var discountPct = t.Subtotal == 0 ? 0d : (double)(t.Discount / t.Subtotal);
        var discount = subtotal * discountPct;
        var net = subtotal - discount;
        var shipping = (double)t.Shipping;
        // VAT is 20% of net plus shipping, e.g. net 90 and shipping 5 give VAT 19 and total 114.
        var vat = (net + shipping) * 0.2;
        return new TotalsDto(subtotal, discount, shipping, net, vat, net + shipping + vat);
    }
}
