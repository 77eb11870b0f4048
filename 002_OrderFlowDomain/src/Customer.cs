/*
 * Holds a customer's contact details and tier; FullAddress joins street, city and country with
 * commas, as in "Main St 1, Kyiv, Ukraine".
 */
namespace OrderFlow.Domain;

public class Customer
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Email { get; set; } = "";
    public string Address { get; set; } = "";
    public string City { get; set; } = "";
    public string Country { get; set; } = "";
    public CustomerTier Tier { get; set; }

    public string FullAddress => string.Join(", ", Address, City, Country);
}
