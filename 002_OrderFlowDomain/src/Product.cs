/*
 * A catalogue item: SKU and name for search, unit price, and units in stock.
 */
namespace OrderFlow.Domain;

public class Product
{
    public int Id { get; set; }
    public string Sku { get; set; } = "";
    public string Name { get; set; } = "";
    public decimal Price { get; set; }
    public int Stock { get; set; }
}
