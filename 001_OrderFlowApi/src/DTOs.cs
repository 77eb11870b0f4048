/*
 * Positional records that carry API data: paged and invoice results going out, and login, address
 * and order-creation requests coming in.
 */
namespace OrderFlow.Api;

public record PageDto<T>(List<T> Items, int Page, int PageSize, int Total, int TotalPages);

public record InvoiceDto(string Number, DateTime IssuedAtUtc, string OrderNumber, string BillToName,
    string BillToAddress, List<LineDto> Lines, TotalsDto Totals);

public record LoginRequest(string Username, string Password);

public record AddressRequest(string? Address, string? City, string? Country);

/// <summary>
/// Every field is nullable, so this record itself requires no customer, promo code or lines.
/// </summary>
public record CreateOrderRequest(int? CustomerId, string? PromoCode, List<LineRequest>? Lines);

public record LineRequest(int ProductId, int Quantity);
