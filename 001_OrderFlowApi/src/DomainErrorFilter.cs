using OrderFlow.Domain;

namespace OrderFlow.Api;

/// <summary>Endpoint filter that converts domain exceptions into JSON error responses
/// with body {"error": "msg"}: 400 for DomainException, 404 for NotFoundException,
/// 403 for ForbiddenException.</summary>
public sealed class DomainErrorFilter : IEndpointFilter
{
    public async ValueTask<object?> InvokeAsync(EndpointFilterInvocationContext ctx, EndpointFilterDelegate next)
    {
        try
        {
            // The await keeps exceptions from async handlers inside this try. Exception types not
            // listed below pass through unchanged.
            return await next(ctx);
        }
        catch (DomainException ex)
        {
            return Results.Json(new { error = ex.Message }, statusCode: 400);
        }
        catch (NotFoundException ex)
        {
            return Results.Json(new { error = ex.Message }, statusCode: 404);
        }
        catch (ForbiddenException ex)
        {
            return Results.Json(new { error = ex.Message }, statusCode: 403);
        }
    }
}
