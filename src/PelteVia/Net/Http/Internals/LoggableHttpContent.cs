/*
 * An HttpContent holding a copy of another content's headers and bytes in a temporary memory or
 * file stream, so they can be logged after the original is consumed. CreateAsync and Create choose
 * the stream with CreateTemporaryStream, copy the source into it and attach the options'
 * RateLimiter. Acquire raises a use count that Dispose lowers; only the Dispose that reaches zero
 * releases the semaphore and disposes the stream. SerializeToStreamAsync reads through a second
 * stream over the same bytes, while SerializeAsUtf8Async reads the stored stream itself.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;

namespace PelteVia.Net.Http.Internals;

internal class LoggableHttpContent : HttpContent
{
    private readonly Stream _serializedStream;
    /// <summary>
    /// Nothing here waits on this semaphore; it is only released, once, when the last user
    /// disposes.
    /// </summary>
    private SemaphoreSlim? _rateLimiter;
    /// <summary>
    /// Starts at 1 for the creator; each Acquire adds another user.
    /// </summary>
    private int _utilizersCount = 1;

    private LoggableHttpContent(HttpContentHeaders headers, Stream serializedStream, SemaphoreSlim? rateLimiter)
    {
        // Headers are added without validation so the original values carry over unchanged.
        foreach (var header in headers)
            Headers.TryAddWithoutValidation(header.Key, header.Value);

        // Rewound after the copy so readers start at the first byte.
        serializedStream.Position = 0L;
        _serializedStream = serializedStream;
        _rateLimiter = rateLimiter;
    }

    public static async ValueTask<LoggableHttpContent> CreateAsync(HttpContent httpContent, LoggedHttpClientOptions options, CancellationToken cancellationToken)
    {
        var targetStream = CreateTemporaryStream(httpContent.Headers.ContentLength, options);
        await httpContent.CopyToAsync(targetStream, cancellationToken).ConfigureAwait(false);

        return new LoggableHttpContent(httpContent.Headers, targetStream, options.RateLimiter);
    }

    public static LoggableHttpContent Create(HttpContent httpContent, LoggedHttpClientOptions options, CancellationToken cancellationToken)
    {
        var targetStream = CreateTemporaryStream(httpContent.Headers.ContentLength, options);
        httpContent.CopyTo(targetStream, null, cancellationToken);

        return new LoggableHttpContent(httpContent.Headers, targetStream, options.RateLimiter);
    }

    public long Length => _serializedStream.Length;

    protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
    {
        // A MemoryStream is copied via ToArray into a read-only stream; a FileStream is reopened
        // by name with sharing that tolerates the open writer and DeleteOnClose. Any other stream
        // type throws NotSupportedException.
        Stream copyStream = _serializedStream switch {
            MemoryStream ms => new MemoryStream(ms.ToArray(), false),
            FileStream fs => new FileStream(fs.Name, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 8192, true),
            _ => throw new NotSupportedException()
        };
        await using (copyStream.ConfigureAwait(false))
            await copyStream.CopyToAsync(stream).ConfigureAwait(false);
    }

    protected override bool TryComputeLength(out long length)
    {
        length = Length;
        return true;
    }

    internal async Task<string> SerializeAsUtf8Async()
    {
        // Detects a byte-order mark and leaves the stored stream open; reading starts at the
        // stream's current position.
        using var sr = new StreamReader(_serializedStream, Encoding.UTF8, true, 8192, true);
        return await sr.ReadToEndAsync().ConfigureAwait(false);
    }

    internal LoggableHttpContent Acquire()
    {
        Interlocked.Increment(ref _utilizersCount);
        return this;
    }

    protected override void Dispose(bool disposing)
    {
        // Created (1), then Acquire (2): the first Dispose returns at 1 and the second proceeds at
        // 0.
        if (Interlocked.Decrement(ref _utilizersCount) > 0)
            return;

        // Swapping in null makes the release happen at most once.
        Interlocked.Exchange(ref _rateLimiter, null)?.Release();
        base.Dispose(disposing);
        if (disposing)
            _serializedStream.Dispose();
    }

    private static Stream CreateTemporaryStream(long? contentLength, LoggedHttpClientOptions options)
    {
        if (contentLength is null && !options.HttpContentToFileIfLengthUnspecified)
            return new MemoryStream();

        // A null length compares false here, so an unknown length with file storage enabled falls
        // through to a file; with a threshold of 1,000,000, a length of 2,048 gets a 2,048-byte
        // MemoryStream and 5,000,000 gets a file.
        if (contentLength < options.HttpContentToFileBeyond)
            return new MemoryStream((int)contentLength!);

        // GetTempFileName creates an empty file; DeleteOnClose removes it when the stream is
        // disposed, and FileShare.Read lets SerializeToStreamAsync open it for reading.
        var filePath = Path.GetTempFileName();
        var stream = new FileStream(
            filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read, 4096
          , FileOptions.Asynchronous | FileOptions.DeleteOnClose);

        // A known length pre-sizes the file before the copy.
        if (contentLength is not null)
            stream.SetLength((long)contentLength);

        return stream;
    }
}
