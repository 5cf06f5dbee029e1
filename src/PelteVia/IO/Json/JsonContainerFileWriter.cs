/*
 * Appends serialized JSON values to a file, each followed by a separator, and returns each value's
 * byte offset and length for reading it back later. The length excludes the separator: with the
 * default newline, a first entry {"a":1} gives (0, 7) and the next entry starts at offset 8.
 */
using System.Text;
using System.Text.Json;

namespace PelteVia.IO.Json;

public class JsonContainerFileWriter : IJsonContainerWriter, IDisposable, IAsyncDisposable
{
    private readonly byte[] _separator = "\n"u8.ToArray();
    private const FileOptions DefaultFileOptions = FileOptions.Asynchronous | FileOptions.SequentialScan;

    public FileStream Stream { get; }

    public JsonSerializerOptions? SerializerOptions { get; init; }

    public string? Separator
    {
        get => Encoding.UTF8.GetString(_separator);
        // The text is stored as UTF-8 bytes; a null value makes GetBytes throw
        // ArgumentNullException.
        init => _separator = Encoding.UTF8.GetBytes(value!);
    }

    public JsonContainerFileWriter(FileStream fileStream)
    {
        Stream = fileStream;
    }

    public JsonContainerFileWriter(PathString filePath, bool append, FileShare fileShare = FileShare.Read,
        int bufferSize = 4096)
    {
        // Append mode starts at the end of the existing file, so returned offsets are absolute
        // file positions.
        Stream = new FileStream(filePath, append ? FileMode.Append : FileMode.Create, FileAccess.Write, fileShare,
            bufferSize, FileOptions.Asynchronous | FileOptions.SequentialScan);
    }

    public async ValueTask<JsonContainerPosition> AppendAsync(object? value, Type valueType,
        JsonSerializerOptions? serializerOptions = null, CancellationToken cancellationToken = default)
    {
        var offset = Stream.Position;

        await JsonSerializer
            .SerializeAsync(Stream, value, valueType, serializerOptions ?? SerializerOptions, cancellationToken)
            .ConfigureAwait(false);

        // Measured before the separator is written, so reading this range yields the JSON alone.
        var length = Stream.Position - offset;

        await Stream.WriteAsync(_separator, 0, _separator.Length, cancellationToken).ConfigureAwait(false);
        // Flushing after each entry puts it in the file before its position is returned.
        await Stream.FlushAsync(cancellationToken).ConfigureAwait(false);

        return new JsonContainerPosition(offset, length);
    }

    public void Dispose() => Stream.Dispose();

    public ValueTask DisposeAsync() => Stream.DisposeAsync();
}
