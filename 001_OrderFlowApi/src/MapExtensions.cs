/*
 * Defines flat API records for customers, products, orders, order lines and totals; CustomerDto
 * and ProductDto copy fields straight from domain entities through static From factories.
 */
using OrderFlow.Domain;

namespace OrderFlow.Api;

public record CustomerDto(int Id, string Name, string Email, string Address, string City, string Country, string Tier)
{
    /// <summary>
    /// Tier is passed on as its ToString text, not as its own type.
    /// </summary>
    public static CustomerDto From(Customer c) => new(c.Id, c.Name, c.Email, c.Address, c.City, c.Country, c.Tier.ToString());
}

public record ProductDto(int Id, string Sku, string Name, decimal Price, int Stock)
{
    public static ProductDto From(Product p) => new(p.Id, p.Sku, p.Name, p.Price, p.Stock);
}

public record LineDto(int ProductId, string ProductName, decimal UnitPrice, int Quantity, double LineTotal);

public record TotalsDto(double Subtotal, double Discount, double Shipping, double Net, double Vat, double Total);

/// <summary>
/// Lines and Totals use the record types above, so an order carries its lines and totals inline.
/// </summary>
public record OrderDto(int Id, string Number, int CustomerId, string CustomerName, string Status, string? PromoCode, bool PromoApplied,
    DateTime CreatedAtUtc, DateTime? PlacedAtUtc, DateTime? PaidAtUtc, DateTime? ShippedAtUtc, DateTime? CancelledAtUtc,
    List<LineDto> Lines, TotalsDto Totals);
