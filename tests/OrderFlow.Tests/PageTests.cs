/*
 * Drives the order pages end to end through an in-memory test host, the way a browser would. Each
 * test builds an `OrderFlowApp` from a defects string and signs in through the real login form. It
 * then posts forms that carry the anti-forgery token and form token scraped from a page it fetched
 * first. Each case runs once with "none" and once with another defects value, and only the
 * expected text or flag changes between the two runs.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc.Testing;

namespace OrderFlow.Tests;

/// <summary>The pages as a browser uses them: signed in through the login page's form.</summary>
public class PageTests
{
    /// <summary>
    /// Takes the first tag where the name attribute comes before a value attribute and captures
    /// that value. If nothing matches, the result is an empty string, not an exception.
    /// </summary>
    static string Field(string html, string name) =>
        Regex.Match(html, $"name=\"{name}\"[^>]*value=\"([^\"]*)\"").Groups[1].Value;

    /// <summary>
    /// Keeps the order and any duplicate names, so repeated ProductId and Quantity pairs arrive as
    /// separate order lines.
    /// </summary>
    static FormUrlEncodedContent Form(params (string Name, string Value)[] fields) =>
        new(fields.Select(f => KeyValuePair.Create(f.Name, f.Value)));

    /// <summary>
    /// Returns the client, which keeps the sign-in cookie, and the HTML the client ends on after
    /// following redirects. That is the orders list on success, or the login page with its error on
    /// failure.
    /// </summary>
    static async Task<(HttpClient Client, string Html)> SignInAsync(OrderFlowApp app, string username, string password)
    {
        var client = app.CreateClient();
        // The GET supplies the anti-forgery token and the cookie that pairs with it, so the POST
        // below is accepted.
        var login = await client.GetStringAsync("/Account/Login?ReturnUrl=%2FOrders");
        var response = await client.PostAsync("/Account/Login?ReturnUrl=%2FOrders", Form(("Username", username), ("Password", password),
            ("__RequestVerificationToken", Field(login, "__RequestVerificationToken"))));
        return (client, await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Tokens come from a form fetched earlier. Posting the same `form` twice therefore replays the
    /// same tokens, which is how resubmission is tested.
    /// </summary>
    static async Task<HttpResponseMessage> PostNewOrderAsync(HttpClient client, string form, params (string Name, string Value)[] fields) =>
        await client.PostAsync("/Orders/New", Form([.. fields, ("FormToken", Field(form, "FormToken")),
            ("__RequestVerificationToken", Field(form, "__RequestVerificationToken"))]));

    [Theory]
    [InlineData("none", true)]
    [InlineData("D11", false)]
    public async Task The_list_needs_sign_in_and_shows_ones_own_orders_with_a_pager(string defects, bool secondPageLink)
    {
        using var app = new OrderFlowApp(defects);

        // Turning off redirects exposes the 302 itself and its Location header.
        var anonymous = await app.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false }).GetAsync("/Orders");
        Assert.Equal(HttpStatusCode.Redirect, anonymous.StatusCode);
        Assert.Equal("/Account/Login", anonymous.Headers.Location?.AbsolutePath);
        Assert.Contains("Invalid username or password.", (await SignInAsync(app, "alice", "wrong")).Html);

        var (_, alice) = await SignInAsync(app, "alice", "alice");
        Assert.Contains("1-6 of 6", alice);
        Assert.Contains("Alice Koval", alice);
        Assert.DoesNotContain("Bob Melnyk", alice);

        var (manager, list) = await SignInAsync(app, "manager", "manager");
        // Sixteen orders at ten per page, so page 2 should show 11-16.
        Assert.Contains("1-10 of 16", list);
        Assert.Equal(secondPageLink, list.Contains("page=2"));
        Assert.Contains("11-16 of 16", await manager.GetStringAsync("/Orders?page=2"));
        Assert.Contains("1-5 of 5", await manager.GetStringAsync("/Orders?q=CAROL"));
    }

    [Theory]
    [InlineData("none", "This order has already been submitted.")]
    [InlineData("D10", "A confirmation e-mail has been sent to alice@example.com.")]
    public async Task The_new_order_form_places_an_order_once(string defects, string onResubmit)
    {
        using var app = new OrderFlowApp(defects);
        var (alice, _) = await SignInAsync(app, "alice", "alice");

        // A quantity above the stock is rejected, and the unchanged count of six orders shows that
        // nothing was placed.
        var shortOfStock = await PostNewOrderAsync(alice, await alice.GetStringAsync("/Orders/New"), ("ProductId", "7"), ("Quantity", "3"));
        Assert.Contains("Not enough stock for Laptop stand: 2 available.", await shortOfStock.Content.ReadAsStringAsync());
        Assert.Contains("1-6 of 6", await alice.GetStringAsync("/Orders"));

        var form = await alice.GetStringAsync("/Orders/New");
        // The ProductId 0 line is dropped rather than failing the order, as the last post shows:
        // with only that line, the form asks for a product.
        var lines = new[] { ("ProductId", "5"), ("Quantity", "2"), ("ProductId", "8"), ("Quantity", "1"), ("ProductId", "0"), ("Quantity", "1") };
        var placed = await PostNewOrderAsync(alice, form, lines);
        // Id 17 is the next one after the sixteen orders the manager account lists.
        Assert.Matches("^/Orders/Details/17$", placed.RequestMessage!.RequestUri!.AbsolutePath);
        var details = await placed.Content.ReadAsStringAsync();
        Assert.Contains("A confirmation e-mail has been sent to alice@example.com.", details);
        Assert.Contains("Total: 122.40", details);

        Assert.Contains(onResubmit, await (await PostNewOrderAsync(alice, form, lines)).Content.ReadAsStringAsync());

        var empty = await PostNewOrderAsync(alice, await alice.GetStringAsync("/Orders/New"), ("ProductId", "0"), ("Quantity", "1"));
        Assert.Contains("Choose at least one product.", await empty.Content.ReadAsStringAsync());
    }

    [Theory]
    [InlineData("none", "Shipping: 50.00", "Total: 2229.61")]
    [InlineData("D2", "Shipping: 0.00", "Total: 2169.61")]
    public async Task The_details_page_shows_an_owned_order(string defects, string shipping, string total)
    {
        using var app = new OrderFlowApp(defects);
        var (bob, _) = await SignInAsync(app, "bob", "bob");

        // 4 x 499.00 + 12.90 = 2008.90, 10% off: net 1808.01, under the free-shipping limit.
        var created = await bob.PostAsJsonAsync("/api/orders", new { lines = new[] { new { productId = 12, quantity = 4 }, new { productId = 6, quantity = 1 } } });
        var id = (await created.BodyAsync()).Get("id").GetInt32();
        var details = await bob.GetStringAsync($"/Orders/Details/{id}");
        Assert.Contains("Status: Draft", details);
        // Across the two cases, shipping differs by 50.00 but the total differs by 60.00.
        Assert.Contains(shipping, details);
        Assert.Contains(total, details);

        var (alice, _) = await SignInAsync(app, "alice", "alice");
        // Another user gets 404, not 403, for an order they do not own.
        Assert.Equal(HttpStatusCode.NotFound, (await alice.GetAsync($"/Orders/Details/{id}")).StatusCode);
        Assert.Contains("/Orders/Invoice/1", await alice.GetStringAsync("/Orders/Details/1"));
    }

    [Theory]
    [InlineData("none", true)]
    [InlineData("D9", false)]
    public async Task The_invoice_page_shows_the_issued_invoice(string defects, bool fullTotals)
    {
        using var app = new OrderFlowApp(defects);
        var (alice, _) = await SignInAsync(app, "alice", "alice");
        // The address changes first, yet the invoice must still show the address stored when it
        // was issued.
        await alice.PutAsJsonAsync("/api/customers/1/address", new { address = "Main St 1", city = "Kyiv", country = "Ukraine" });

        var invoice = await alice.GetStringAsync("/Orders/Invoice/1");
        Assert.Contains("Invoice INV-20260812-09301211", invoice);
        Assert.Contains("Issued 2026-08-12 11:30 UTC", invoice);
        Assert.Contains("Khreshchatyk St 22, apt 5, Kyiv, Ukraine", invoice);
        Assert.Contains("567.60", invoice);
        Assert.Equal(fullTotals, invoice.Contains("Subtotal"));

        Assert.Equal(HttpStatusCode.NotFound, (await alice.GetAsync("/Orders/Invoice/2")).StatusCode);
        // Order 4 has no invoice, so the request is redirected to its details page, which shows a
        // notice.
        var none = await alice.GetAsync("/Orders/Invoice/4");
        Assert.Equal("/Orders/Details/4", none.RequestMessage!.RequestUri!.AbsolutePath);
        Assert.Contains("No invoice has been issued for this order yet.", await none.Content.ReadAsStringAsync());
    }
}
