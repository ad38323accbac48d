// Stands in for the Hostpanel plugin SDK: the members the Telegram plugin calls, and no more.
using System.Collections.Concurrent;

namespace Hostpanel.Sdk.Plugins.Store;

/// <summary>
/// The plugin's key-value table in the host.
/// </summary>
public interface IPluginStore
{
    Task<string?> GetAsync(string key, CancellationToken ct);

    /// <summary>
    /// Adds the key, or answers false when it is already there.
    /// </summary>
    Task<bool> TryAddAsync(string key, string value, CancellationToken ct);

    Task RemoveAsync(string key, CancellationToken ct);
}

/// <summary>
/// What a store throws when its table is unavailable.
/// </summary>
public sealed class PluginStoreException(string message) : Exception(message);

/// <summary>
/// The host's table kept in memory, for the example host and the tests.
/// </summary>
public sealed class InMemoryPluginStore : IPluginStore
{
    private readonly ConcurrentDictionary<string, string> _values = new(StringComparer.Ordinal);

    public Task<string?> GetAsync(string key, CancellationToken ct)
        => Task.FromResult(_values.TryGetValue(key, out var value) ? value : null);

    public Task<bool> TryAddAsync(string key, string value, CancellationToken ct)
        => Task.FromResult(_values.TryAdd(key, value));

    public Task RemoveAsync(string key, CancellationToken ct)
    {
        _values.TryRemove(key, out _);
        return Task.CompletedTask;
    }
}
