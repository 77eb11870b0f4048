namespace OrderFlow.Domain;

/// <summary>Issued when an order is paid; the bill-to and totals are kept as they were then.</summary>
public class Invoice
{
    public string Number { get; set; } = "";
    public DateTime IssuedAtUtc { get; set; }
    public string BillToName { get; set; } = "";
    public string BillToAddress { get; set; } = "";
    public decimal Subtotal { get; set; }
    public decimal Discount { get; set; }
    public decimal Shipping { get; set; }
    public decimal Net { get; set; }
    public decimal Vat { get; set; }
    public decimal Total { get; set; }
}
