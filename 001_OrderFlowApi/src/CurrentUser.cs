using System.Security.Claims;
using OrderFlow.Application;
using OrderFlow.Domain;

namespace OrderFlow.Api;

/// <summary>The signed-in user as the endpoints and pages need it: manager or customer.</summary>
public sealed record CurrentUser(bool IsManager, int? CustomerId)
{
    public static CurrentUser From(ClaimsPrincipal user) =>
        new(user.IsInRole("manager"), int.TryParse(user.FindFirstValue("customerId"), out var id) ? id : null);

    public bool Owns(Order order) => IsManager || CustomerId == order.CustomerId;

    public bool CanSee(Order order, VariantOptions variant) => Owns(order) || variant.SkipOrderOwnershipCheck;
}
