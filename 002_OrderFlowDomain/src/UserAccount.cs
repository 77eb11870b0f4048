namespace OrderFlow.Domain;

public class UserAccount
{
    public int Id { get; set; }
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    /// <summary>"manager" or "customer".</summary>
    public string Role { get; set; } = "";
    public int? CustomerId { get; set; }
}
