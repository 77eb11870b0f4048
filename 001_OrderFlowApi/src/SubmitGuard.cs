using System.Collections.Concurrent;

namespace OrderFlow.Api;

/// <summary>Remembers the form tokens already used, so each one is accepted once.</summary>
public sealed class SubmitGuard
{
    private readonly ConcurrentDictionary<string, byte> _used = new();

    public bool TryConsume(string? token) => !string.IsNullOrEmpty(token) && _used.TryAdd(token, 0);
}
