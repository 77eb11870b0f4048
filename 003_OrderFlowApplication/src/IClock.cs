/*
 * Exposes the current UTC time so OrderService takes its timestamps from a replaceable source.
 */
namespace OrderFlow.Application;

/// <summary>Wall clock.</summary>
public interface IClock
{
    DateTime UtcNow { get; }
}
