/*
 * Implements the store over the EF Core context. Queries are composed as IQueryable and run only
 * at ToListAsync, CountAsync or FirstOrDefaultAsync. Add just tracks a new order until
 * SaveChangesAsync writes it. Text search lowers both the term and the columns, except when the
 * order search is asked to be case-sensitive.
 */
using Microsoft.EntityFrameworkCore;
using OrderFlow.Application;
using OrderFlow.Domain;

namespace OrderFlow.Infrastructure;

/// <summary><see cref="IOrderFlowStore"/> over <see cref="OrderFlowDbContext"/>.</summary>
public sealed class OrderFlowStore : IOrderFlowStore
{
    private readonly OrderFlowDbContext _db;

    public OrderFlowStore(OrderFlowDbContext db)
    {
        _db = db;
    }

    public Task<List<Product>> SearchProductsAsync(string? q = null, CancellationToken ct = default)
    {
        var products = _db.Products.AsQueryable();
        if (!string.IsNullOrEmpty(q))
        {
            // The term is lowered once here and the columns in the query, so "DESK" finds "Desk
            // lamp" and "Standing desk".
            var lower = q.ToLower();
            products = products.Where(p => p.Name.ToLower().Contains(lower) || p.Sku.ToLower().Contains(lower));
        }
        return products.ToListAsync(ct);
    }

    public Task<Product?> GetProductAsync(int id, CancellationToken ct = default) =>
        _db.Products.FirstOrDefaultAsync(p => p.Id == id, ct);

    public Task<List<Customer>> GetCustomersAsync(CancellationToken ct = default) =>
        _db.Customers.OrderBy(c => c.Name).ToListAsync(ct);

    public Task<Customer?> GetCustomerAsync(int id, CancellationToken ct = default) =>
        _db.Customers.FirstOrDefaultAsync(c => c.Id == id, ct);

    /// <summary>Lines and invoice are owned, so they load with the order.</summary>
    public Task<Order?> GetOrderAsync(int id, CancellationToken ct = default) =>
        _db.Orders.Include(o => o.Customer).Include(o => o.Lines).ThenInclude(l => l.Product)
            .FirstOrDefaultAsync(o => o.Id == id, ct);

    public async Task<(List<Order> Orders, int Total)> SearchOrdersAsync(
        int? customerId, string? q, bool caseSensitive, int page, int pageSize, CancellationToken ct = default)
    {
        var orders = _db.Orders.Include(o => o.Customer).AsQueryable();
        // Without a customerId every customer's orders are searched, as for the manager.
        if (customerId.HasValue)
            orders = orders.Where(o => o.CustomerId == customerId.Value);
        if (!string.IsNullOrEmpty(q))
        {
            var lower = q.ToLower();
            // The case-sensitive branch compares q as given, so "BOB MELNYK" matches no order of
            // "Bob Melnyk".
            orders = caseSensitive
                ? orders.Where(o => o.Number.Contains(q) || o.Customer!.Name.Contains(q))
                : orders.Where(o => o.Number.ToLower().Contains(lower) || o.Customer!.Name.ToLower().Contains(lower));
        }

        // Counted before paging so Total covers all matches; for example, alice has 6 orders even
        // when a page holds 2.
        var total = await orders.CountAsync(ct);
        // page is 1-based: page 2 with pageSize 4 skips the 4 newest orders and takes up to 4
        // more.
        var rows = await orders.OrderByDescending(o => o.CreatedAtUtc)
            .Skip((page - 1) * pageSize).Take(pageSize).ToListAsync(ct);
        return (rows, total);
    }

    /// <summary>
    /// Counts the customer's other orders placed strictly before the given time; drafts, whose
    /// PlacedAtUtc is null, are left out.
    /// </summary>
    public Task<int> CountPlacedOrdersAsync(int customerId, int excludingOrderId, DateTime placedBeforeUtc, CancellationToken ct = default) =>
        _db.Orders.CountAsync(o => o.CustomerId == customerId && o.Id != excludingOrderId
            && o.PlacedAtUtc != null && o.PlacedAtUtc < placedBeforeUtc, ct);

    public void Add(Order order) => _db.Orders.Add(order);

    public Task SaveChangesAsync(CancellationToken ct = default) => _db.SaveChangesAsync(ct);
}
