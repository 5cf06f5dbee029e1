/*
 * Reads stored entries at given offsets from a JSON container file. Each read opens a separate
 * FileStream over the same handle so that it has its own position. It then reads position.Length
 * bytes in one call, decodes them as UTF-8 and deserializes them with the given options or
 * SerializerOptions.
 */
using System.Text;
using System.Text.Json;
using PelteVia.IO.Json.Concurrent;

namespace PelteVia.IO.Json;

public class JsonContainerFileReader : IConcurrentJsonContainerReader, IDisposable, IAsyncDisposable
{
    private const FileOptions DefaultFileOptions = FileOptions.Asynchronous | FileOptions.RandomAccess;
    private readonly int _bufferSize;
    private FileStream Stream { get; }
    public JsonSerializerOptions? SerializerOptions { get; init; }

    public JsonContainerFileReader(FileStream fileStream, int bufferSize = 4096)
    {
        Stream = fileStream;
        _bufferSize = bufferSize;
    }

    /// <summary>
    /// Defaults to FileShare.ReadWrite, so another stream may keep writing to the file while it is
    /// open here.
    /// </summary>
    public JsonContainerFileReader(PathString filePath, FileMode fileMode = FileMode.Open,
        FileShare fileShare = FileShare.ReadWrite, int bufferSize = 4096)
    {
        _bufferSize = bufferSize;
        Stream = new FileStream(filePath, fileMode, FileAccess.Read, fileShare, bufferSize,
            FileOptions.Asynchronous | FileOptions.RandomAccess);
    }
    
    public async ValueTask<object?> ReadAsync(JsonContainerPosition position, Type valueType, JsonSerializerOptions? serializerOptions = null,
        CancellationToken cancellationToken = default)
    {
        // The clone shares the handle but not the position, so setting Position here does not move
        // Stream.
        var clone = new FileStream(Stream.SafeFileHandle, FileAccess.Read, _bufferSize, true)
        {
            Position = position.Offset,
        };

        var buffer = new byte[position.Length];
        int bytesRead = await clone.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false);
        // Getting fewer bytes than the recorded length, for example when the position lies past
        // the end of the file, ends in IOException.
        if (bytesRead != position.Length)
        {
            throw new IOException($"{GetType()}.{nameof(ReadAsync)}: Previsti {position.Length} byte, ottenuti {bytesRead}");
        }

        var json = Encoding.UTF8.GetString(buffer);
        return JsonSerializer.Deserialize(json, valueType, serializerOptions ?? SerializerOptions);
    }

    public void Dispose() => Stream.Dispose();
    
    public ValueTask DisposeAsync() => Stream.DisposeAsync();
}
