/*
 * Records key-to-position pairs while values are appended through an IJsonContainerWriter, then
 * wraps them as a JsonContainerIndex over a reader of the same data. Build hands over the
 * builder's own dictionary rather than a copy, so later appends still reach the built index.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace PelteVia.IO.Json.Indexing;

public readonly struct JsonContainerIndexBuilder<TKey>
{
    public IJsonContainerWriter Writer => _writer;
    /// <summary>
    /// Items is a reference, so copies of this struct share one dictionary;
    /// default(JsonContainerIndexBuilder) skips the initializer and leaves Items and the writer
    /// null.
    /// </summary>
    public ConcurrentDictionary<TKey, JsonContainerPosition> Items { get; init; } = new();
    private readonly IJsonContainerWriter _writer;

    public JsonContainerIndexBuilder(IJsonContainerWriter writer)
    {
        _writer = writer;
    }

    public async ValueTask AppendAsync(TKey key, object? value, Type valueType,
        JsonSerializerOptions? serializerOptions = null,
        CancellationToken cancellationToken = default)
    {
        // The key is stored only after the append completes; appending the same key twice keeps
        // the later position, while the earlier JSON stays in the container.
        Items[key] = await Writer.AppendAsync(value, valueType, serializerOptions, cancellationToken)
            .ConfigureAwait(false);
    }
    public ValueTask AppendAsync(TKey key, object? value, Type valueType, CancellationToken cancellationToken)
        => AppendAsync(key, value, valueType, null, cancellationToken);

    /// <summary>
    /// T only chooses the serialized type through typeof(T); value is still passed as object.
    /// </summary>
    public ValueTask AppendAsync<T>(TKey key, object? value, JsonSerializerOptions? serializerOptions = null,
        CancellationToken cancellationToken = default)
        => AppendAsync(key, value, typeof(T), serializerOptions, cancellationToken);
    
    public ValueTask AppendAsync<T>(TKey key, object? value, CancellationToken cancellationToken)
        => AppendAsync<T>(key, value, null, cancellationToken);

    public JsonContainerIndex<TKey> Build(IJsonContainerReader reader)
        => new(reader, Items);
}
