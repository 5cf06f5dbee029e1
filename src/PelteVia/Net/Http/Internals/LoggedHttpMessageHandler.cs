/*
 * A delegating handler that times and logs every send through its own HttpClientHandler. When a
 * HAR writer exists, it captures the request and response into a HarFileEntryBuilder, swaps in the
 * buffered response body and queues the builder to the writer. The writer comes from the options,
 * built over a file the handler opens when only a path is given. CloseHarAsync detaches it
 * atomically, so later sends skip capture; Dispose runs the same close synchronously.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace PelteVia.Net.Http.Internals;

/// <summary>
/// Times each exchange, logs it and hands its HAR entry to the writer.
/// </summary>
internal sealed class LoggedHttpMessageHandler : DelegatingHandler
{
    private readonly HttpClientHandler _httpHandler;
    private readonly Stream? _harStream;
    /// <summary>
    /// Not readonly because CloseHarAsync swaps it to null; each send reads it once.
    /// </summary>
    private HarFileWriter? _harWriter;

    public LoggedHttpMessageHandler(LoggedHttpClientOptions options) : base(new HttpClientHandler())
    {
        _httpHandler = (HttpClientHandler)InnerHandler!;
        // A file given by path is owned here, so it is closed together with the writer.
        if (options.HarJsonWriter is null && options.HarPath is { } harPath)
        {
            // The full path makes the directory name non-empty for a bare file name. The directory
            // is created first so that File.Create, which truncates any existing file, can
            // succeed.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(harPath))!);
            _harStream = File.Create(harPath);
            // The caller's record is left untouched; Options exposes the copy carrying the new
            // writer.
            options = options with { HarJsonWriter = new Utf8JsonWriter(_harStream, new JsonWriterOptions { Indented = true }) };
        }
        Options = options;
        if (options.HarJsonWriter is { } jsonWriter)
            _harWriter = new HarFileWriter(jsonWriter, options.HarCreator) { DisposeJsonWriter = _harStream is not null };
    }

    public LoggedHttpClientOptions Options { get; }

    public ValueTask FlushAsync(CancellationToken cancellationToken) => _harWriter?.FlushAsync(cancellationToken) ?? default;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The local copy keeps a concurrent CloseHarAsync from nulling the writer between capture
        // and enqueue.
        var harWriter = _harWriter;
        var har = harWriter is null ? null : new HarFileEntryBuilder(_httpHandler, Options);
        var sw = Stopwatch.StartNew();
        try
        {
            if (har is not null)
            {
                // A limiter slot is taken only for a request that has a body; each response takes
                // one at the later wait.
                if (request.Content is not null)
                    await WaitRateLimiterAsync(cancellationToken).ConfigureAwait(false);
                await har.CaptureRequestAsync(request, cancellationToken).ConfigureAwait(false);
            }

            var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            Options.Logger.LogDebug("{Method} {Uri}: {StatusCode} {ReasonPhrase} ({Elapsed} ms)",
                request.Method, request.RequestUri, (int)response.StatusCode, response.ReasonPhrase, sw.ElapsedMilliseconds);

            if (har is not null)
            {
                await WaitRateLimiterAsync(cancellationToken).ConfigureAwait(false);
                // The original content is kept so it can be disposed after the buffered copy
                // replaces it on the response.
                var content = response.Content;
                await har.CaptureResponseAsync(response, cancellationToken).ConfigureAwait(false);
                // The buffered copy replaces the body read for the archive, and is shared with it.
                response.Content = har.RspBody.Acquire();
                content.Dispose();
                harWriter!.EnqueueEntry(har);
            }
            return response;
        }
        catch (Exception ex)
        {
            Options.Logger.LogWarning(ex, "{Method} {Uri}: fallita dopo {Elapsed} ms", request.Method, request.RequestUri, sw.ElapsedMilliseconds);
            if (har is not null)
            {
                // CancellationToken.None lets a cancelled send still wait for its slot and record
                // the failure. The original token could make the wait throw and hide the real
                // exception.
                await WaitRateLimiterAsync(CancellationToken.None).ConfigureAwait(false);
                har.CaptureRequestException(ex);
                harWriter!.EnqueueEntry(har);
            }
            throw;
        }
    }

    private Task WaitRateLimiterAsync(CancellationToken cancellationToken) => Options.RateLimiter?.WaitAsync(cancellationToken) ?? Task.CompletedTask;

    /// <summary>
    /// Writes the queued entries, closes the archive and its file; later exchanges are not archived.
    /// </summary>
    public async ValueTask CloseHarAsync()
    {
        // The exchange makes the close run once even when DisposeAsync and Dispose both call it;
        // the later call returns at once.
        if (Interlocked.Exchange(ref _harWriter, null) is not { } harWriter)
            return;
        // The writer is disposed before the file so its last output reaches the stream while the
        // stream is open.
        await harWriter.DisposeAsync().ConfigureAwait(false);
        if (_harStream is not null)
            await _harStream.DisposeAsync().ConfigureAwait(false);
    }

    protected override void Dispose(bool disposing)
    {
        // After LoggedHttpClient.DisposeAsync has closed the archive, this call finds no writer
        // and does nothing.
        if (disposing)
            CloseHarAsync().AsTask().GetAwaiter().GetResult();
        base.Dispose(disposing);
    }
}
