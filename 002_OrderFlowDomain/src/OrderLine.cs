namespace OrderFlow.Domain;

/// <summary>Name and unit price are copied from the product when the line is added.</summary>
public class OrderLine
{
    public int ProductId { get; set; }
    public Product? Product { get; set; }
    public string ProductName { get; set; } = "";
    public decimal UnitPrice { get; set; }
    public int Quantity { get; set; }

    public decimal LineTotal => UnitPrice * Quantity;
}
