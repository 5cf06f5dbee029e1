/*
 * Handle to one indexed JSON value, made of its position and the reader to read it from. A default
 * instance has no reader and stands for a missing key. Position then throws KeyNotFoundException,
 * and the ReadAsync overloads return a task faulted with it instead of throwing synchronously.
 */
using System.Text.Json;
using PelteVia.Threading;

namespace PelteVia.IO.Json.Indexing;

public readonly struct JsonContainerIndexEntry
{
    public JsonContainerPosition Position
        => _reader is null ? throw new KeyNotFoundException() : _position;

    private readonly JsonContainerPosition _position;
    private readonly IJsonContainerReader? _reader;

    internal JsonContainerIndexEntry(IJsonContainerReader reader, JsonContainerPosition position)
    {
        _position = position;
        _reader = reader;
    }

    public ValueTask<object?> ReadAsync(Type valueType, JsonSerializerOptions? serializerOptions = null,
        CancellationToken cancellationToken = default)
    {
        if (_reader is null)
        {
            return ValueTaskCompletionSource.FromException<object?>(new KeyNotFoundException());
        }

        return _reader.ReadAsync(Position, valueType, serializerOptions, cancellationToken);
    }

    public ValueTask<T> ReadAsync<T>(JsonSerializerOptions? serializerOptions = null,
        CancellationToken cancellationToken = default)
    {
        if (_reader is null)
        {
            return ValueTaskCompletionSource.FromException<T>(new KeyNotFoundException());
        }

        return _reader.ReadAsync<T>(Position, serializerOptions, cancellationToken);
    }
}
