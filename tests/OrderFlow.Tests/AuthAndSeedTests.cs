/*
 * Checks sign-in over the API and the one-time seed. A wrong password gives 401 with an error
 * body. A right one returns the account and sets a cookie the client keeps, and logout makes later
 * API calls 401 again. The seed test opens the first app's database file in a second app and
 * expects unchanged counts, so seeding must skip a database that already holds data.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using OrderFlow.Infrastructure;

namespace OrderFlow.Tests;

public class AuthAndSeedTests
{
    [Fact]
    public async Task Login_gives_the_account_or_401_and_logout_ends_the_session()
    {
        using var app = new OrderFlowApp();
        var client = app.CreateClient();

        var bad = await client.PostAsJsonAsync("/api/auth/login", new { username = "alice", password = "wrong" });
        Assert.Equal(HttpStatusCode.Unauthorized, bad.StatusCode);
        Assert.Equal("Invalid username or password.", (await bad.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());

        var ok = await client.PostAsJsonAsync("/api/auth/login", new { username = "alice", password = "alice" });
        var body = await ok.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
        Assert.Equal("alice", body.GetProperty("username").GetString());
        Assert.Equal("customer", body.GetProperty("role").GetString());
        Assert.Equal(1, body.GetProperty("customerId").GetInt32());
        // The same client now sends the session cookie, so the scoped order list answers 200.
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/orders")).StatusCode);

        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsync("/api/auth/logout", null)).StatusCode);
        // With the cookie cleared, the API answers 401 rather than redirecting to the login page.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/orders")).StatusCode);
    }

    [Fact]
    public void A_new_database_is_seeded_once()
    {
        using var first = new OrderFlowApp();
        // Counts are products, customers, users, orders and order lines: 4 accounts, for the
        // manager and the three customers.
        Assert.Equal((12, 3, 4, 16, 23), Counts(first));
        using (var scope = first.Services.CreateScope())
            Assert.NotEqual("alice", scope.ServiceProvider.GetRequiredService<OrderFlowDbContext>().Users.Single(u => u.Username == "alice").PasswordHash);

        using var second = new OrderFlowApp(dbPath: first.DbPath);
        Assert.Equal((12, 3, 4, 16, 23), Counts(second));
    }

    static (int, int, int, int, int) Counts(OrderFlowApp app)
    {
        using var scope = app.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<OrderFlowDbContext>();
        // Lines are owned by orders, so they are counted through the orders rather than a set of
        // their own.
        return (db.Products.Count(), db.Customers.Count(), db.Users.Count(), db.Orders.Count(), db.Orders.SelectMany(o => o.Lines).Count());
    }
}
