/*
 * Fills an empty database with a fixed demo set through the Entity Framework context: products and
 * customers are saved first, then logins and orders are built from the saved rows and saved in a
 * second pass. Two local functions do the order work: one looks up products by SKU and the other
 * builds an order with lines, status timestamps and, for paid or shipped orders, an invoice priced
 * by Pricing.Calculate with the passed rules. A shared counter numbers orders in the order the
 * list is written.
 */
using Microsoft.EntityFrameworkCore;
using OrderFlow.Domain;
using static OrderFlow.Domain.OrderStatus;

namespace OrderFlow.Infrastructure;

/// <summary>Demo catalogue, customers, logins and orders seeded when the database is empty.</summary>
public static class SeedData
{
    public static void EnsureSeeded(OrderFlowDbContext db, PricingRules rules)
    {
        // Only the product table is checked, so if any product exists nothing else is seeded, even
        // when customers, users or orders are missing.
        if (db.Products.Any()) return;

        var products = new List<Product>
        {
            new() { Sku = "STA-001", Name = "Paper clip", Price = 0.10m, Stock = 500 },
            new() { Sku = "STA-002", Name = "Rubber band", Price = 0.20m, Stock = 400 },
            new() { Sku = "STA-003", Name = "Pencil HB", Price = 0.70m, Stock = 300 },
            new() { Sku = "STA-004", Name = "Ballpoint pen", Price = 1.20m, Stock = 250 },
            new() { Sku = "STA-005", Name = "Notebook A5", Price = 3.50m, Stock = 120 },
            new() { Sku = "OFF-101", Name = "Stapler", Price = 12.90m, Stock = 40 },
            new() { Sku = "OFF-102", Name = "Laptop stand", Price = 39.90m, Stock = 2 }, // low stock
            new() { Sku = "OFF-103", Name = "Desk lamp", Price = 45.00m, Stock = 25 },
            new() { Sku = "FUR-201", Name = "Whiteboard 120x90", Price = 149.00m, Stock = 12 },
            new() { Sku = "FUR-202", Name = "Office chair", Price = 189.00m, Stock = 15 },
            new() { Sku = "FUR-203", Name = "Monitor 27\"", Price = 329.00m, Stock = 9 },
            new() { Sku = "FUR-204", Name = "Standing desk", Price = 499.00m, Stock = 10 },
        };
        // These products are saved by the SaveChanges call below along with the customers, so
        // their Id values are read only after that save.
        db.Products.AddRange(products);

        var alice = new Customer { Name = "Alice Koval", Email = "alice@example.com", Address = "Khreshchatyk St 22, apt 5", City = "Kyiv", Country = "Ukraine", Tier = CustomerTier.VIP };
        var bob = new Customer { Name = "Bob Melnyk", Email = "bob@example.com", Address = "Svobody Ave 10", City = "Lviv", Country = "Ukraine", Tier = CustomerTier.Regular };
        var carol = new Customer { Name = "Carol Shevchenko", Email = "carol@example.com", Address = "Derybasivska St 3", City = "Odesa", Country = "Ukraine", Tier = CustomerTier.Regular };
        db.Customers.AddRange(alice, bob, carol);
        // This save comes before the logins and orders are built because both copy alice.Id,
        // bob.Id, carol.Id and each product's Id.
        db.SaveChanges();

        // The login rows are only added here; they are written by the final SaveChanges together
        // with the orders.
        db.Users.AddRange(
            new UserAccount { Username = "manager", PasswordHash = UserAccount.HashPassword("manager"), Role = "manager" },
            new UserAccount { Username = "alice", PasswordHash = UserAccount.HashPassword("alice"), Role = "customer", CustomerId = alice.Id },
            new UserAccount { Username = "bob", PasswordHash = UserAccount.HashPassword("bob"), Role = "customer", CustomerId = bob.Id },
            new UserAccount { Username = "carol", PasswordHash = UserAccount.HashPassword("carol"), Role = "customer", CustomerId = carol.Id });

        // A spread of orders in every lifecycle stage so the history, cancel and invoice
        // flows have data to show on first run.
        int seq = 0;
        // A fixed UTC start makes every timestamp and order number come out the same on each
        // seeding run.
        var start = new DateTime(2026, 8, 12, 9, 30, 12, DateTimeKind.Utc);
        // Each Order call increments seq, so the order in this list decides the number suffixes,
        // 11 for the first entry up to 26 for the last.
        var orders = new List<Order>
        {
            Order(alice, start.AddDays(0), Shipped, null,
                (Sku("FUR-202"), 2), (Sku("OFF-103"), 1)),
            Order(bob, start.AddDays(1).AddHours(2), Paid, null,
                (Sku("FUR-204"), 1), (Sku("FUR-203"), 1)),
            Order(carol, start.AddDays(2).AddHours(5), Shipped, null,
                (Sku("STA-005"), 3), (Sku("STA-004"), 10)),
            Order(alice, start.AddDays(4), Placed, null, (Sku("FUR-204"), 2), (Sku("OFF-101"), 1)),
            Order(bob, start.AddDays(5).AddHours(7), Cancelled, null, (Sku("FUR-201"), 1)),
            Order(carol, start.AddDays(7).AddHours(1), Paid, null, (Sku("FUR-203"), 4)),
            Order(bob, start.AddDays(9).AddHours(3), Shipped, null, (Sku("OFF-102"), 1), (Sku("OFF-103"), 1)),
            Order(alice, start.AddDays(11).AddHours(6), Placed, null, (Sku("STA-003"), 20)),
            Order(carol, start.AddDays(13).AddHours(2), Paid, null, (Sku("FUR-202"), 1)),
            Order(bob, start.AddDays(15).AddHours(4), Placed, "WELCOME", (Sku("OFF-101"), 1)), // promo applied
            Order(alice, start.AddDays(17).AddHours(1), Shipped, null, (Sku("FUR-201"), 5)),
            Order(carol, start.AddDays(19).AddHours(8), Draft, null, (Sku("STA-004"), 1)),
            Order(bob, start.AddDays(21).AddHours(2), Placed, null,
                (Sku("FUR-204"), 1),
                (Sku("FUR-201"), 1),
                (Sku("FUR-202"), 2)),
            Order(alice, start.AddDays(23).AddHours(5), Placed, null, (Sku("FUR-204"), 6)),

            // A plain bundle: small stationery, no promo involved.
            Order(carol, start.AddDays(25).AddHours(3), Paid, null, (Sku("STA-001"), 3), (Sku("STA-002"), 3)),
            Order(alice, start.AddDays(27).AddHours(4), Draft, null), // an empty draft
        };
        // Lines and invoices are attached to their orders, so adding the orders is enough for this
        // save to write them too.
        db.Orders.AddRange(orders);
        db.SaveChanges();

        // First throws if the SKU is not in the list above, which would stop seeding before the
        // second save.
        Product Sku(string sku) => products.First(p => p.Sku == sku);

        // Called with no line tuples, this builds an order with an empty Lines collection, as for
        // the last draft.
        Order Order(Customer c, DateTime createdUtc, OrderStatus status, string? promo, params (Product p, int q)[] lines)
        {
            // Example: the first order, created at 09:30:12 on the start day, raises seq to 1 and
            // gets the number "OF-" plus the date, "-", "093012" and "11".
            var order = new Order
            {
                Customer = c,
                CustomerId = c.Id,
                Status = status,
                PromoCode = promo,
                CreatedAtUtc = createdUtc,
                Number = $"OF-{createdUtc:yyyyMMdd}-{createdUtc:HHmmss}{10 + ++seq}",
            };
            // Each line copies the product's name and current price, so the line keeps those
            // values on its own.
            foreach (var (p, q) in lines)
                order.Lines.Add(new OrderLine { Product = p, ProductId = p.Id, ProductName = p.Name, UnitPrice = p.Price, Quantity = q });

            // Placed and later statuses get a placed time, but Cancelled is excluded here and
            // handled in its own branch below. Draft orders never get one.
            if (status >= Placed && status != Cancelled)
                order.PlacedAtUtc = createdUtc.AddMinutes(3);
            // Paid time is two hours after creation and shipped time one day after; cancelled
            // orders get neither.
            if (status is Paid or Shipped)
                order.PaidAtUtc = createdUtc.AddHours(2);
            if (status == Shipped)
                order.ShippedAtUtc = createdUtc.AddDays(1);
            if (status == Cancelled)
            {
                // Cancelled orders are given a placed time three minutes in and a cancelled time
                // five hours in.
                order.PlacedAtUtc = createdUtc.AddMinutes(3);
                order.CancelledAtUtc = createdUtc.AddHours(5);
            }

            // Paid and shipped orders get an invoice.
            if (status is Paid or Shipped)
            {
                // The promo code is not passed here, so invoice totals come from the lines, the
                // customer tier and the rules.
                var totals = Pricing.Calculate(order.Lines, c.Tier, false, rules);
                // Number[3..] drops the "OF-" prefix, so the invoice number is "INV-" followed by
                // the order's date, time and suffix; IssuedAtUtc can use the ! because PaidAtUtc
                // was set above for these same statuses.
                order.Invoice = new Invoice
                {
                    Number = "INV-" + order.Number[3..],
                    IssuedAtUtc = order.PaidAtUtc!.Value,
                    BillToName = c.Name,
                    BillToAddress = c.FullAddress,
                    Subtotal = totals.Subtotal,
                    Discount = totals.Discount,
                    Shipping = totals.Shipping,
                    Net = totals.Net,
                    Vat = totals.Vat,
                    Total = totals.Total,
                };
            }
            // The order is not added to the context here; the caller adds the whole list at once.
            return order;
        }
    }
}
