/*
 * A mutable order model holding its lines, status, an optional promo code and invoice, a creation
 * time and a nullable timestamp for each later stage.
 */
namespace OrderFlow.Domain;

public enum OrderStatus { Draft, Placed, Paid, Shipped, Cancelled }
public enum CustomerTier { Regular, VIP }

public class Order
{
    public int Id { get; set; }
    public string Number { get; set; } = "";
    public int CustomerId { get; set; }
    /// <summary>
    /// This navigation reference sits beside CustomerId and is nullable, so it may be absent even
    /// when the id is set.
    /// </summary>
    public Customer? Customer { get; set; }
    public OrderStatus Status { get; set; }
    public List<OrderLine> Lines { get; set; } = [];
    public string? PromoCode { get; set; }

    public DateTime CreatedAtUtc { get; set; }
    /// <summary>
    /// These are nullable so stages the order has not reached can stay empty; nothing in this class
    /// ties them to Status.
    /// </summary>
    public DateTime? PlacedAtUtc { get; set; }
    public DateTime? PaidAtUtc { get; set; }
    public DateTime? ShippedAtUtc { get; set; }
    public DateTime? CancelledAtUtc { get; set; }
    public Invoice? Invoice { get; set; }
}
