using System.Net.Http.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.Sqlite;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OrderFlow.Tests;

/// <summary>The whole app on its own temporary SQLite file, with ORDERFLOW_DEFECTS set for its start.</summary>
public sealed class OrderFlowApp : WebApplicationFactory<Program>
{
    public string DbPath { get; }

    public OrderFlowApp(string defects = "none", string? dbPath = null)
    {
        DbPath = dbPath ?? Path.Combine(Path.GetTempPath(), $"orderflow-test-{Guid.NewGuid():N}.db");
        Environment.SetEnvironmentVariable("ORDERFLOW_DEFECTS", defects);
        Server.ToString(); // starts the app while the variable holds
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder) =>
        builder.UseSetting("ConnectionStrings:OrderFlow", $"Data Source={DbPath}");

    /// <summary>A client holding the cookie of the given demo login (password = username).</summary>
    public async Task<HttpClient> LoginAsync(string username)
    {
        var client = CreateClient();
        var response = await client.PostAsJsonAsync("/api/auth/login", new { username, password = username });
        response.EnsureSuccessStatusCode();
        return client;
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        SqliteConnection.ClearAllPools();
        File.Delete(DbPath);
    }
}
