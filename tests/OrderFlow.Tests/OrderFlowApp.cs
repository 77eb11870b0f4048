/*
 * Hosts the real app in-process for tests. Each instance uses its own SQLite file, and an
 * in-memory MailBox replaces the mail sender. The constructor sets the defect variable and starts
 * the server at once, because the app reads it only at start; test parallelism is off because the
 * variable is process-wide. Dispose clears SQLite's pools before deleting the file.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using OrderFlow.Application;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OrderFlow.Tests;

/// <summary>The whole app on its own temporary SQLite file, with ORDERFLOW_DEFECTS set for its start.</summary>
public sealed class OrderFlowApp : WebApplicationFactory<Program>
{
    public string DbPath { get; }
    public MailBox Mail { get; } = new();

    public OrderFlowApp(string defects = "none", string? dbPath = null)
    {
        // Passing an existing path reuses that file, as the seed test does to check a second
        // start.
        DbPath = dbPath ?? Path.Combine(Path.GetTempPath(), $"orderflow-test-{Guid.NewGuid():N}.db");
        Environment.SetEnvironmentVariable("ORDERFLOW_DEFECTS", defects);
        Server.ToString(); // starts the app while the variable holds
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("ConnectionStrings:OrderFlow", $"Data Source={DbPath}");
        // Added after the app's own registration, so this MailBox is the IEmailSender resolved.
        builder.ConfigureTestServices(s => s.AddSingleton<IEmailSender>(Mail));
    }

    /// <summary>A client holding the cookie of the given demo login (password = username).</summary>
    public async Task<HttpClient> LoginAsync(string username)
    {
        var client = CreateClient();
        var response = await client.PostAsJsonAsync("/api/auth/login", new { username, password = username });
        // A failed demo login throws here instead of handing back a client that is not signed in.
        response.EnsureSuccessStatusCode();
        return client;
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // Pooled connections would keep the file open and make the delete fail.
        SqliteConnection.ClearAllPools();
        File.Delete(DbPath);
    }
}

public sealed class MailBox : IEmailSender
{
    /// <summary>
    /// Only recipient and subject are kept; tests compare these tuples.
    /// </summary>
    public List<(string To, string Subject)> Sent { get; } = [];

    public Task SendAsync(string to, string subject, string body, CancellationToken ct = default)
    {
        Sent.Add((to, subject));
        return Task.CompletedTask;
    }
}

public static class Json
{
    public static async Task<JsonElement> BodyAsync(this HttpResponseMessage response) =>
        await response.Content.ReadFromJsonAsync<JsonElement>();

    /// <summary>
    /// Reads the "error" field that API error bodies carry.
    /// </summary>
    public static async Task<string?> ErrorAsync(this HttpResponseMessage response) =>
        (await response.BodyAsync()).GetProperty("error").GetString();

    public static JsonElement Get(this JsonElement e, string name) => e.GetProperty(name);
}
