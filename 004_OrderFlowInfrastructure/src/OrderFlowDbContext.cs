using Microsoft.EntityFrameworkCore;
using OrderFlow.Domain;

namespace OrderFlow.Infrastructure;

/// <summary>EF Core model: an order owns its lines and its invoice.</summary>
public class OrderFlowDbContext : DbContext
{
    public OrderFlowDbContext(DbContextOptions<OrderFlowDbContext> options) : base(options)
    {
    }

    public DbSet<Product> Products => Set<Product>();
    public DbSet<Customer> Customers => Set<Customer>();
    public DbSet<UserAccount> Users => Set<UserAccount>();
    public DbSet<Order> Orders => Set<Order>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // A single shadow key, as SQLite generates no values for a composite one.
        modelBuilder.Entity<Order>().OwnsMany(o => o.Lines, l => l.HasKey("Id"));
        modelBuilder.Entity<Order>().OwnsOne(o => o.Invoice);
    }
}
