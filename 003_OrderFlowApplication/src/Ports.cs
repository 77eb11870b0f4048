using OrderFlow.Domain;

namespace OrderFlow.Application;

/// <summary>Persistence seam for the order aggregate.</summary>
public interface IOrderFlowStore
{
    Task<List<Product>> SearchProductsAsync(string? q = null, CancellationToken ct = default);
    Task<Product?> GetProductAsync(int id, CancellationToken ct = default);
    Task<List<Customer>> GetCustomersAsync(CancellationToken ct = default);
    Task<Customer?> GetCustomerAsync(int id, CancellationToken ct = default);

    Task<Order?> GetOrderAsync(int id, CancellationToken ct = default);

    /// <summary>
    /// Page of orders and the total match count.
    /// </summary>
    Task<(List<Order> Orders, int Total)> SearchOrdersAsync(
        int? customerId,
        string? q,
        bool caseSensitive,
        int page,
        int pageSize,
        CancellationToken ct = default);

    /// <summary>
    /// Count of this customer's <b>placed</b> orders, excluding one id, placed before <paramref name="placedBeforeUtc"/>.
    /// </summary>
    Task<int> CountPlacedOrdersAsync(int customerId, int excludingOrderId, DateTime placedBeforeUtc, CancellationToken ct = default);

    /// <summary>
    /// Add only stages a new order.
    /// </summary>
    void Add(Order order);
    /// <summary>
    /// The service calls this to persist changes to orders and products it has loaded. It never
    /// hands those entities back through another member.
    /// </summary>
    Task SaveChangesAsync(CancellationToken ct = default);
}

/// <summary>Outbound email.</summary>
public interface IEmailSender
{
    Task SendAsync(string to, string subject, string body, CancellationToken ct = default);
}
