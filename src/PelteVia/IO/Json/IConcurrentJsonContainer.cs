using System.Text.Json;
using PelteVia.IO.Json.Concurrent;

namespace PelteVia.IO.Json;

/// <summary>
/// A container reader that many callers may use at once.
/// </summary>
public interface IConcurrentJsonContainerReader : IJsonContainerReader
{
}

/// <summary>
/// A container writer that many callers may use at once.
/// </summary>
public interface IConcurrentJsonContainerWriter : IJsonContainerWriter
{
}

public static class JsonContainerExtensions
{
    /// <summary>
    /// The reader itself when it is already concurrent, else a wrapper that serializes its reads.
    /// </summary>
    public static IConcurrentJsonContainerReader AsConcurrent(this IJsonContainerReader reader)
        => reader as IConcurrentJsonContainerReader ?? new ConcurrentJsonContainerReader(reader);

    /// <summary>
    /// The writer itself when it is already concurrent, else a wrapper that queues its appends.
    /// </summary>
    public static IConcurrentJsonContainerWriter AsConcurrent(this IJsonContainerWriter writer)
        => writer as IConcurrentJsonContainerWriter ?? new ConcurrentJsonContainerWriter(writer);

    public static async ValueTask<T> ReadAsync<T>(this IJsonContainerReader reader, JsonContainerPosition position,
        JsonSerializerOptions? serializerOptions = null, CancellationToken cancellationToken = default)
        => (T)(await reader.ReadAsync(position, typeof(T), serializerOptions, cancellationToken).ConfigureAwait(false))!;
}
