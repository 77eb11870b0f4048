/*
 * Composes the app. The variant read from the environment, and the pricing rules built from it,
 * are registered as shared singletons. The store and order service are scoped per request, and a
 * cookie scheme carries sign-in. The database is created and seeded before the pages and API are
 * mapped.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.EntityFrameworkCore;
using OrderFlow.Api;
using OrderFlow.Application;
using OrderFlow.Domain;
using OrderFlow.Infrastructure;

var builder = WebApplication.CreateBuilder(args);

var variant = VariantOptions.FromEnvironment();
// Whether the discount threshold is inclusive comes from the variant, and this same rules instance
// also goes to the seed.
var rules = new PricingRules { ThresholdInclusive = variant.DiscountThresholdInclusive };
builder.Services.AddSingleton(variant);
builder.Services.AddSingleton(rules);

builder.Services.AddDbContext<OrderFlowDbContext>(o => o.UseSqlite(builder.Configuration.GetConnectionString("OrderFlow")));
builder.Services.AddScoped<IOrderFlowStore, OrderFlowStore>();
builder.Services.AddScoped<OrderService>();
builder.Services.AddSingleton<IClock, UtcClock>();
builder.Services.AddSingleton<IEmailSender, LogEmailSender>();
// As a singleton, SubmitGuard remembers used tokens for the life of the process.
builder.Services.AddSingleton<SubmitGuard>();

builder.Services.AddAuthentication("Cookies").AddCookie("Cookies", o =>
{
    // The API answers 401 and 403 itself; the pages are sent to the login and access-denied pages.
    o.Events.OnRedirectToLogin = ctx => StatusOrRedirect(ctx, StatusCodes.Status401Unauthorized);
    o.Events.OnRedirectToAccessDenied = ctx => StatusOrRedirect(ctx, StatusCodes.Status403Forbidden);
});
builder.Services.AddAuthorizationBuilder().AddPolicy("Manager", p => p.RequireRole("manager"));
builder.Services.AddRazorPages();

var app = builder.Build();

using (var scope = app.Services.CreateScope())
{
    var db = scope.ServiceProvider.GetRequiredService<OrderFlowDbContext>();
    // EnsureCreated builds the schema only when the database does not yet exist, so a reused file
    // keeps its data.
    db.Database.EnsureCreated();
    SeedData.EnsureSeeded(db, rules);
}

app.MapRazorPages();
app.MapApi();
app.Run();

static Task StatusOrRedirect(RedirectContext<CookieAuthenticationOptions> ctx, int status)
{
    // A request such as /api/orders gets the bare status code, while a page request follows the
    // redirect URI.
    if (ctx.Request.Path.StartsWithSegments("/api"))
        ctx.Response.StatusCode = status;
    else
        ctx.Response.Redirect(ctx.RedirectUri);
    return Task.CompletedTask;
}
