/*
 * Drives the API over HTTP against a freshly seeded app per test, signing in as the demo users and
 * checking status codes, JSON fields and error texts. Each theory runs twice, once with no defect
 * variant and once with a named one, and asserts what that variant changes. The literal order and
 * product ids depend on the seeded ids listed on the class.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using OrderFlow.Domain;
using OrderFlow.Infrastructure;

namespace OrderFlow.Tests;

/// <summary>Seeded ids: products 1-12 in SeedData's order (7 = Laptop stand, stock 2; 12 = Standing desk);
/// customers 1 alice (VIP), 2 bob, 3 carol; orders 1-16, of which alice's are 1, 4, 8, 11, 14 and 16.</summary>
public class ApiJobTests
{
    /// <summary>
    /// Sends only lines, never a customerId, which suits a customer; from the manager the same call
    /// is refused with 400.
    /// </summary>
    static async Task<HttpResponseMessage> DraftAsync(HttpClient client, params (int ProductId, int Quantity)[] lines) =>
        await client.PostAsJsonAsync("/api/orders", new { lines = lines.Select(l => new { l.ProductId, l.Quantity }) });

    /// <summary>
    /// Reads the stock of the first search hit, so the SKU must come back first.
    /// </summary>
    static async Task<int> StockAsync(HttpClient client, string sku) =>
        (await client.GetFromJsonAsync<JsonElement>($"/api/products?q={sku}"))[0].Get("stock").GetInt32();

    [Fact]
    public async Task Products_are_browsed_and_searched_anonymously()
    {
        using var app = new OrderFlowApp();
        var client = app.CreateClient();

        // All 12 seeded products are listed without signing in.
        Assert.Equal(12, (await client.GetFromJsonAsync<JsonElement>("/api/products")).GetArrayLength());
        var byName = await client.GetFromJsonAsync<JsonElement>("/api/products?q=DESK");
        Assert.Equal(["Desk lamp", "Standing desk"], byName.EnumerateArray().Select(p => p.Get("name").GetString()));
        // Four seeded SKUs contain "fur-", matched case-insensitively.
        Assert.Equal(4, (await client.GetFromJsonAsync<JsonElement>("/api/products?q=fur-")).GetArrayLength());
    }

    [Fact]
    public async Task Customers_are_listed_for_the_manager_only()
    {
        using var app = new OrderFlowApp();

        var list = await (await app.LoginAsync("manager")).GetFromJsonAsync<JsonElement>("/api/customers");
        // Customers come back sorted by name.
        Assert.Equal(["Alice Koval", "Bob Melnyk", "Carol Shevchenko"], list.EnumerateArray().Select(c => c.Get("name").GetString()));
        Assert.Equal("VIP", list[0].Get("tier").GetString());
        // A customer fails the Manager policy, and the API answers 403 instead of redirecting.
        Assert.Equal(HttpStatusCode.Forbidden, (await (await app.LoginAsync("alice")).GetAsync("/api/customers")).StatusCode);
    }

    [Fact]
    public async Task A_profile_is_seen_by_its_owner_or_the_manager()
    {
        using var app = new OrderFlowApp();
        var alice = await app.LoginAsync("alice");

        Assert.Equal("alice@example.com", (await alice.GetFromJsonAsync<JsonElement>("/api/customers/1")).Get("email").GetString());
        // Alice may read only her own profile, customer 1.
        Assert.Equal(HttpStatusCode.Forbidden, (await alice.GetAsync("/api/customers/2")).StatusCode);
        var manager = await app.LoginAsync("manager");
        Assert.Equal("Bob Melnyk", (await manager.GetFromJsonAsync<JsonElement>("/api/customers/2")).Get("name").GetString());
        // An unknown id is 404 even for the manager.
        Assert.Equal(HttpStatusCode.NotFound, (await manager.GetAsync("/api/customers/99")).StatusCode);
    }

    [Fact]
    public async Task An_address_is_changed_by_its_owner_or_the_manager()
    {
        using var app = new OrderFlowApp();
        var alice = await app.LoginAsync("alice");
        // The padded street checks that the API trims input: " Main St 1 " is stored as "Main St
        // 1".
        var address = new { address = " Main St 1 ", city = "Lviv", country = "Ukraine" };

        var changed = await (await alice.PutAsJsonAsync("/api/customers/1/address", address)).BodyAsync();
        Assert.Equal("Main St 1", changed.Get("address").GetString());
        Assert.Equal("Lviv", (await alice.GetFromJsonAsync<JsonElement>("/api/customers/1")).Get("city").GetString());
        Assert.Equal(HttpStatusCode.Forbidden, (await alice.PutAsJsonAsync("/api/customers/2/address", address)).StatusCode);
        // The manager may change any customer's address.
        Assert.Equal(HttpStatusCode.OK, (await (await app.LoginAsync("manager")).PutAsJsonAsync("/api/customers/2/address", address)).StatusCode);
    }

    [Theory]
    [InlineData("none", 5)]
    [InlineData("D8", 0)]
    public async Task Orders_are_scoped_searched_and_paged(string defects, int bobMatches)
    {
        // With D8, "BOB MELNYK" finds none of Bob's 5 orders, because the search is then
        // case-sensitive.
        using var app = new OrderFlowApp(defects);

        // Alice's 6 orders in pages of 4 give 2 pages; newest first, page 2 holds her oldest two,
        // 4 and 1.
        var page = await (await app.LoginAsync("alice")).GetFromJsonAsync<JsonElement>("/api/orders?page=2&pageSize=4");
        Assert.Equal((2, 4, 6, 2), (page.Get("page").GetInt32(), page.Get("pageSize").GetInt32(), page.Get("total").GetInt32(), page.Get("totalPages").GetInt32()));
        Assert.Equal([4, 1], page.Get("items").EnumerateArray().Select(o => o.Get("id").GetInt32()));

        var manager = await app.LoginAsync("manager");
        // The manager's listing is unscoped and covers all 16 seeded orders.
        Assert.Equal(16, (await manager.GetFromJsonAsync<JsonElement>("/api/orders")).Get("total").GetInt32());
        Assert.Equal(bobMatches, (await manager.GetFromJsonAsync<JsonElement>("/api/orders?q=BOB%20MELNYK")).Get("total").GetInt32());
        // "Bob" in its stored case matches Bob's 5 orders under both variants.
        Assert.Equal(5, (await manager.GetFromJsonAsync<JsonElement>("/api/orders?q=Bob")).Get("total").GetInt32());
    }

    [Fact]
    public async Task A_draft_is_created_for_oneself_or_by_the_manager_for_a_named_customer()
    {
        using var app = new OrderFlowApp();

        // A customer's draft goes to her own customer id: 2 × product 5 gives a subtotal of 7.00.
        var created = await DraftAsync(await app.LoginAsync("alice"), (5, 2));
        var order = await created.BodyAsync();
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        // The Created response points its Location at the new order's resource.
        Assert.Equal($"/api/orders/{order.Get("id").GetInt32()}", created.Headers.Location?.ToString());
        Assert.Equal(("Draft", 1, 7.0), (order.Get("status").GetString(), order.Get("customerId").GetInt32(), order.Get("totals").Get("subtotal").GetDouble()));

        var manager = await app.LoginAsync("manager");
        var missing = await DraftAsync(manager, (5, 2));
        Assert.Equal(HttpStatusCode.BadRequest, missing.StatusCode);
        Assert.Equal("customerId is required.", await missing.ErrorAsync());
        // A manager names the customer, and a draft without lines is accepted.
        var forBob = await manager.PostAsJsonAsync("/api/orders", new { customerId = 2 });
        Assert.Equal(2, (await forBob.BodyAsync()).Get("customerId").GetInt32());
    }

    [Theory]
    [InlineData("none", HttpStatusCode.Forbidden)]
    [InlineData("D7", HttpStatusCode.OK)]
    public async Task An_order_shows_its_totals_to_its_owner(string defects, HttpStatusCode forOthers)
    {
        // With D7, Bob reads Alice's order 4 and gets 200 instead of 403.
        using var app = new OrderFlowApp(defects);
        var alice = await app.LoginAsync("alice");

        // Order 4: 2 x 499.00 + 12.90 = 1010.90, VIP 15% = 151.64, net 859.26, shipping 50, VAT 181.85.
        var order = await alice.GetFromJsonAsync<JsonElement>("/api/orders/4");
        var totals = order.Get("totals");
        // Total = net + shipping + VAT = 859.26 + 50 + 181.85 = 1091.11.
        Assert.Equal((1010.90, 151.64, 50.0, 181.85, 1091.11), (totals.Get("subtotal").GetDouble(), totals.Get("discount").GetDouble(),
            totals.Get("shipping").GetDouble(), totals.Get("vat").GetDouble(), totals.Get("total").GetDouble()));
        Assert.False(order.Get("promoApplied").GetBoolean());
        Assert.Equal(forOthers, (await (await app.LoginAsync("bob")).GetAsync("/api/orders/4")).StatusCode);
        // A missing order gives the error text rather than an empty body.
        Assert.Equal("Order not found.", await (await alice.GetAsync("/api/orders/99")).ErrorAsync());
    }

    [Theory]
    [InlineData("none", HttpStatusCode.BadRequest)]
    [InlineData("D4", HttpStatusCode.OK)]
    public async Task A_line_is_added_to_a_draft_only(string defects, HttpStatusCode zeroQuantity)
    {
        // With D4, a line with quantity 0 is accepted instead of refused with 400.
        using var app = new OrderFlowApp(defects);
        var alice = await app.LoginAsync("alice");

        // Order 16 is Alice's empty draft, so this becomes its first line.
        var added = await (await alice.PostAsJsonAsync("/api/orders/16/lines", new { productId = 5, quantity = 2 })).BodyAsync();
        Assert.Equal(7.0, added.Get("totals").Get("subtotal").GetDouble());
        // Adding the same product again merges into the existing line: 2 + 1 = 3.
        await alice.PostAsJsonAsync("/api/orders/16/lines", new { productId = 5, quantity = 1 });
        Assert.Equal(3, (await alice.GetFromJsonAsync<JsonElement>("/api/orders/16")).Get("lines")[0].Get("quantity").GetInt32());

        Assert.Equal(zeroQuantity, (await alice.PostAsJsonAsync("/api/orders/16/lines", new { productId = 4, quantity = 0 })).StatusCode);
        // An unknown product is 404.
        Assert.Equal(HttpStatusCode.NotFound, (await alice.PostAsJsonAsync("/api/orders/16/lines", new { productId = 99, quantity = 1 })).StatusCode);
        // Order 4 is already placed, so it takes no more lines.
        var placed = await alice.PostAsJsonAsync("/api/orders/4/lines", new { productId = 5, quantity = 1 });
        Assert.Equal("Lines can only be added to a draft order.", await placed.ErrorAsync());
        // Bob may not add lines to Alice's draft.
        Assert.Equal(HttpStatusCode.Forbidden, (await (await app.LoginAsync("bob")).PostAsJsonAsync("/api/orders/16/lines", new { productId = 5, quantity = 1 })).StatusCode);
    }

    [Theory]
    [InlineData("none", HttpStatusCode.BadRequest, 0)]
    [InlineData("D12", HttpStatusCode.OK, -1)]
    public async Task Placing_takes_stock_and_sends_the_confirmation(string defects, HttpStatusCode overStock, int stockLeft)
    {
        // Product 7 has stock 2: placing 2 takes it to 0. A later draft of 1 is refused at placing
        // by default, while D12 lets it through and leaves -1.
        using var app = new OrderFlowApp(defects);
        var alice = await app.LoginAsync("alice");

        var id = (await (await DraftAsync(alice, (7, 2))).BodyAsync()).Get("id").GetInt32();
        var placed = await (await alice.PostAsync($"/api/orders/{id}/place", null)).BodyAsync();
        Assert.Equal("Placed", placed.Get("status").GetString());
        Assert.Equal(0, await StockAsync(alice, "OFF-102"));
        // Placing sends exactly one mail, to the customer, naming the order number given at
        // placing.
        Assert.Equal(("alice@example.com", $"Order {placed.Get("number").GetString()} confirmed"), Assert.Single(app.Mail.Sent));

        // Drafting does not check stock; only placing does.
        var more = await (await DraftAsync(alice, (7, 1))).BodyAsync();
        var refused = await alice.PostAsync($"/api/orders/{more.Get("id").GetInt32()}/place", null);
        Assert.Equal(overStock, refused.StatusCode);
        Assert.Equal(stockLeft, await StockAsync(alice, "OFF-102"));

        // Order 16 is still empty in this fresh app, so placing it is refused.
        var empty = await alice.PostAsync("/api/orders/16/place", null);
        Assert.Equal("An order needs at least one line before it can be placed.", await empty.ErrorAsync());
    }

    [Fact]
    public async Task Paying_a_placed_order_issues_its_invoice()
    {
        using var app = new OrderFlowApp();
        var alice = await app.LoginAsync("alice");

        // Order 4 is placed, so paying it succeeds and issues an invoice with the order's total of
        // 1091.11.
        var paid = await (await alice.PostAsync("/api/orders/4/pay", null)).BodyAsync();
        Assert.Equal("Paid", paid.Get("status").GetString());
        Assert.Equal(1091.11, (await alice.GetFromJsonAsync<JsonElement>("/api/orders/4/invoice")).Get("totals").Get("total").GetDouble());
        // A second payment is refused because the order is no longer placed.
        Assert.Equal("Only a placed order can be paid.", await (await alice.PostAsync("/api/orders/4/pay", null)).ErrorAsync());
        // Order 16 is a draft and cannot be paid.
        Assert.Equal(HttpStatusCode.BadRequest, (await alice.PostAsync("/api/orders/16/pay", null)).StatusCode);
    }

    [Fact]
    public async Task The_manager_ships_a_paid_order()
    {
        using var app = new OrderFlowApp();

        // Shipping is for the manager only, even for the customer's own order.
        Assert.Equal(HttpStatusCode.Forbidden, (await (await app.LoginAsync("bob")).PostAsync("/api/orders/2/ship", null)).StatusCode);
        var manager = await app.LoginAsync("manager");
        Assert.Equal("Shipped", (await (await manager.PostAsync("/api/orders/2/ship", null)).BodyAsync()).Get("status").GetString());
        // Order 4 is placed but unpaid, so it cannot be shipped.
        Assert.Equal("Only a paid order can be shipped.", await (await manager.PostAsync("/api/orders/4/ship", null)).ErrorAsync());
    }

    [Theory]
    [InlineData("none", HttpStatusCode.BadRequest)]
    [InlineData("D5", HttpStatusCode.OK)]
    public async Task Cancelling_puts_stock_back(string defects, HttpStatusCode cancelShipped)
    {
        using var app = new OrderFlowApp(defects);
        var alice = await app.LoginAsync("alice");

        // Cancelling returns order 4's units, and FUR-204 then reads 12.
        Assert.Equal("Cancelled", (await (await alice.PostAsync("/api/orders/4/cancel", null)).BodyAsync()).Get("status").GetString());
        Assert.Equal(12, await StockAsync(alice, "FUR-204"));
        // A second cancel is refused with its own message.
        Assert.Equal("The order is already cancelled.", await (await alice.PostAsync("/api/orders/4/cancel", null)).ErrorAsync());
        Assert.Equal(HttpStatusCode.Forbidden, (await (await app.LoginAsync("bob")).PostAsync("/api/orders/8/cancel", null)).StatusCode);
        // Order 1 is refused by default and accepted with D5.
        Assert.Equal(cancelShipped, (await alice.PostAsync("/api/orders/1/cancel", null)).StatusCode);
    }

    [Theory]
    [InlineData("none", "Svobody Ave 10, Lviv, Ukraine")]
    [InlineData("D6", "Main St 1, Kyiv, Ukraine")]
    public async Task An_invoice_keeps_the_bill_to_it_was_issued_with(string defects, string billTo)
    {
        // With D6, the invoice shows Bob's new address instead of the one it was issued with.
        using var app = new OrderFlowApp(defects);
        var bob = await app.LoginAsync("bob");

        // The address change comes before reading the invoice, so a bill-to that followed the
        // customer would show Kyiv.
        await bob.PutAsJsonAsync("/api/customers/2/address", new { address = "Main St 1", city = "Kyiv", country = "Ukraine" });
        var invoice = await bob.GetFromJsonAsync<JsonElement>("/api/orders/2/invoice");
        Assert.Equal(("Bob Melnyk", billTo), (invoice.Get("billToName").GetString(), invoice.Get("billToAddress").GetString()));
        Assert.Equal(1053.6, invoice.Get("totals").Get("total").GetDouble());
        // Order 13 has no invoice, which gives this error text.
        Assert.Equal("No invoice has been issued for this order.", await (await bob.GetAsync("/api/orders/13/invoice")).ErrorAsync());
    }

    [Theory]
    [InlineData("none", false)]
    [InlineData("D14", true)]
    public async Task The_promo_applies_to_a_customers_first_placed_order(string defects, bool onLaterOrders)
    {
        using var app = new OrderFlowApp(defects);
        // Adds a customer, Dan, with no orders, so his first placed order qualifies for the promo;
        // his password equals his username, as LoginAsync expects.
        using (var scope = app.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<OrderFlowDbContext>();
            var customer = new Customer { Name = "Dan", Email = "dan@example.com" };
            db.Customers.Add(customer);
            // Saved first so that customer.Id exists for the account's CustomerId.
            db.SaveChanges();
            db.Users.Add(new UserAccount { Username = "dan", PasswordHash = UserAccount.HashPassword("dan"), Role = "customer", CustomerId = customer.Id });
            db.SaveChanges();
        }
        var dan = await app.LoginAsync("dan");

        // The lower-case "welcome" is accepted, so promo codes match regardless of case.
        var first = (await (await dan.PostAsJsonAsync("/api/orders", new { promoCode = "welcome", lines = new[] { new { productId = 5, quantity = 2 } } })).BodyAsync()).Get("id").GetInt32();
        var placed = await (await dan.PostAsync($"/api/orders/{first}/place", null)).BodyAsync();
        Assert.True(placed.Get("promoApplied").GetBoolean());
        // 0.35 is 5% of the 7.00 subtotal of 2 × product 5.
        Assert.Equal(0.35, placed.Get("totals").Get("discount").GetDouble());

        var second = await (await dan.PostAsJsonAsync("/api/orders", new { promoCode = "WELCOME" })).BodyAsync();
        // Dan now has a placed order, so by default a new draft gets no promo; with D14 it still
        // does.
        Assert.Equal(onLaterOrders, second.Get("promoApplied").GetBoolean());
        // The first order keeps its promo after later orders.
        Assert.True((await dan.GetFromJsonAsync<JsonElement>($"/api/orders/{first}")).Get("promoApplied").GetBoolean());
    }

    [Theory]
    [InlineData("none", 0.0)]
    [InlineData("D1", 150.0)]
    public async Task The_discount_threshold_is_exclusive_unless_D1(string defects, double discount)
    {
        using var app = new OrderFlowApp(defects);

        // 2 × product 12 + 10 × product 2 come to exactly 1000. The default exclusive threshold
        // gives no discount, while D1 makes it inclusive and Alice's VIP 15% gives 150.
        var order = await (await DraftAsync(await app.LoginAsync("alice"), (12, 2), (2, 10))).BodyAsync();
        Assert.Equal((1000.0, discount), (order.Get("totals").Get("subtotal").GetDouble(), order.Get("totals").Get("discount").GetDouble()));
    }

    [Theory]
    [InlineData("none", true)]
    [InlineData("D3", false)]
    public async Task Api_totals_are_exact_unless_D3(string defects, bool exact)
    {
        using var app = new OrderFlowApp(defects);

        // 3 × product 1 + 3 × product 2 come to exactly 0.9; with D3 the subtotal no longer equals
        // 0.9 exactly.
        var order = await (await DraftAsync(await app.LoginAsync("carol"), (1, 3), (2, 3))).BodyAsync();
        Assert.Equal(exact, order.Get("totals").Get("subtotal").GetDouble() == 0.9);
    }
}
