/*
 * Supplies the current UTC time through IClock from the system clock.
 */
using OrderFlow.Application;

namespace OrderFlow.Infrastructure;

public sealed class UtcClock : IClock
{
    public DateTime UtcNow => DateTime.UtcNow;
}
