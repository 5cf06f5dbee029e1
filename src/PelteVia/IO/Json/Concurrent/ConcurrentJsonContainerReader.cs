/*
 * Serializes ReadAsync calls on an IJsonContainerReader. When the base reader is not already an
 * IConcurrentJsonContainerReader, an AsyncLock lets one read run at a time. Otherwise calls pass
 * straight through with no locking.
 */
using System.Text.Json;
using Nito.AsyncEx;

namespace PelteVia.IO.Json.Concurrent;

public class ConcurrentJsonContainerReader : IConcurrentJsonContainerReader
{
    private readonly IJsonContainerReader _baseReader;
    private readonly AsyncLock? _lock;

    public ConcurrentJsonContainerReader(IJsonContainerReader baseReader)
    {
        _baseReader = baseReader;
        if (baseReader is not IConcurrentJsonContainerReader)
        {
            _lock = new AsyncLock();
        }
    }

    public async ValueTask<object?> ReadAsync(JsonContainerPosition position, Type valueType,
        JsonSerializerOptions? serializerOptions = null,
        CancellationToken cancellationToken = default)
    {
        using var _ = await TryLockAsync(cancellationToken).ConfigureAwait(false);
        return await _baseReader.ReadAsync(position, valueType, serializerOptions, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null when there is no lock; the using declaration in ReadAsync accepts null and then
    /// releases nothing.
    /// </summary>
    private async ValueTask<IDisposable?> TryLockAsync(CancellationToken cancellationToken)
        => _lock is not null ? await _lock.LockAsync(cancellationToken).ConfigureAwait(false) : null;
}
