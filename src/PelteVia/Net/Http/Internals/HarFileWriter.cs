/*
 * Writes a HAR 1.2 JSON log to a Utf8JsonWriter from one background task. The constructor starts
 * BackgroundWriterAsync, which writes the log header, creator and an empty pages array, opens the
 * entries array, then drains the queue, building, writing and flushing one entry at a time.
 * EnqueueEntry adds builders and resets an event that the writer sets once the queue is empty;
 * FlushAsync waits on that event. DisposeAsync disposes the queue, waits for the writer to close
 * the arrays and objects, and disposes the JSON writer only when DisposeJsonWriter is true. A
 * failure while writing one section becomes a "comment" property on that section and the log
 * continues.
 */
using System.Net;
using System.Text.Json;

namespace PelteVia.Net.Http.Internals;

using Nito.AsyncEx;
using PelteVia.Exceptions;
using PelteVia.Threading;

internal class HarFileWriter : IAsyncDisposable
{
    private readonly HarCreatorInfo _creator;
    private readonly Utf8JsonWriter _jsonWriter;
    private readonly AsyncQueue<HarFileEntryBuilder> _queue = new();
    /// <summary>
    /// Starts set, meaning nothing is pending; every enqueue resets it.
    /// </summary>
    private readonly AsyncManualResetEvent _queueEvent = new(true);
    private readonly Task _writerTask;
    /// <summary>
    /// When false, the JSON writer stays open after disposal and belongs to the caller.
    /// </summary>
    public bool DisposeJsonWriter { get; init; } = false;

    public HarFileWriter(Utf8JsonWriter jsonWriter, HarCreatorInfo creator)
    {
        _creator = creator;
        _jsonWriter = jsonWriter;
        // The log header is written at construction, before any entry arrives.
        _writerTask = Task.Run(BackgroundWriterAsync);
    }

    public void EnqueueEntry(HarFileEntryBuilder harEntryBuilder)
    {
        // After the writer task has ended, through disposal or failure, enqueueing throws,
        // carrying the writer's failure when there is one.
        if (_writerTask.IsCompleted)
            throw new ObjectDisposedException(nameof(HarFileWriter), _writerTask.Exception?.Simplify());

        // The reset must come before the enqueue: reversed, the writer could write the entry and
        // set the event before the reset, leaving the event unset with nothing pending, so
        // FlushAsync would wait until the writer ends.
        _queueEvent.Reset();
        _queue.Enqueue(harEntryBuilder);
    }

    public async ValueTask DisposeAsync()
    {
        _queue.Dispose();
        // The writer task is awaited next, so the queue's disposal has to end the writer's loop;
        // only then are the closing brackets written and flushed.
        await _writerTask.WhenComplete().ConfigureAwait(false);

        if (DisposeJsonWriter)
            await _jsonWriter.DisposeAsync().ConfigureAwait(false);
    }

    public async ValueTask FlushAsync(CancellationToken cancellationToken = default)
    {
        // The loop checks the count again after each wake, because the event may be set between a
        // queue becoming empty and a new entry arriving. The writer sets the event only after the
        // entry it took is written; a writer that has ended never sets it again, so its end also
        // ends the wait.
        while ((!_queueEvent.IsSet || _queue.Count > 0) && !_writerTask.IsCompleted)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // When the token is cancelled, WhenAny does not throw; the loop's
            // ThrowIfCancellationRequested raises the cancellation on the next pass.
            await Task.WhenAny(_queueEvent.WaitAsync(cancellationToken), _writerTask).ConfigureAwait(false);
        }
    }

    private async Task BackgroundWriterAsync()
    {
        try
        {
            // Root object, "log", version, creator and an empty "pages" array come first;
            // "entries" stays open for the loop.
            _jsonWriter.WriteStartObject();
            _jsonWriter.WriteStartObject("log");
            _jsonWriter.WriteString("version", "1.2");
            WriteCreator(_jsonWriter);
            _jsonWriter.WriteStartArray("pages");
            _jsonWriter.WriteEndArray();
            _jsonWriter.WriteStartArray("entries");
            try
            {
                await foreach (var harEntryBuilder in _queue.ConfigureAwait(false))
                {
                    var harEntry = harEntryBuilder.Build();
                    try
                    {
                        await WriteEntryAsync(_jsonWriter, harEntry).ConfigureAwait(false);
                    }
                    finally
                    {
                        // The flush runs even when writing failed, so each entry reaches the
                        // output, and the event is set only once no entry is waiting.
                        await _jsonWriter.FlushAsync().ConfigureAwait(false);
                        if (_queue.Count <= 0)
                            _queueEvent.Set();
                    }
                }
            }
            finally
            {
                // The entries array is closed even when the loop throws, keeping the brackets
                // balanced.
                _jsonWriter.WriteEndArray();
            }
        }
        catch (Exception ex)
        {
            // A failure is recorded as a "comment" on the log object, then rethrown so the task
            // faults and EnqueueEntry reports it.
            _jsonWriter.WriteString("comment", ex.ToString());
            throw;
        }
        finally
        {
            // These two calls close "log" and the root object.
            _jsonWriter.WriteEndObject();
            _jsonWriter.WriteEndObject();
            await _jsonWriter.FlushAsync().ConfigureAwait(false);
        }
    }

    private void WriteCreator(Utf8JsonWriter jw)
    {
        jw.WriteStartObject("creator");
        try
        {
            jw.WriteString("name", _creator.Name);
            jw.WriteString("version", _creator.Version);
            if (_creator.Comment is { } comment)
                jw.WriteString("comment", comment);
        }
        finally
        {
            jw.WriteEndObject();
        }
    }

    private async Task WriteEntryAsync(Utf8JsonWriter jw, HarFileEntry entry)
    {
        jw.WriteStartObject();
        try
        {
            // The entry is disposed once written, which releases its body contents.
            await using (entry.ConfigureAwait(false))
            {
                jw.WriteString("startedDateTime", entry.BeganAt);
                // Total time is send plus wait plus receive; the blocked span is excluded.
                jw.WriteNumber("time", entry.MsToSend + entry.MsToReceive + entry.MsToComplete);
                WriteEntryTimings(jw, entry);

                // An empty cache object is written for every entry.
                jw.WriteStartObject("cache");
                jw.WriteEndObject();

                await WriteEntryRequestAsync(jw, entry).ConfigureAwait(false);
                await WriteEntryResponseAsync(jw, entry).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            // A failed entry keeps what was written plus this comment, and the loop moves on to
            // the next entry.
            jw.WriteString("comment", ex.ToString());
        }
        finally
        {
            jw.WriteEndObject();
        }
    }

    private async Task WriteEntryRequestAsync(Utf8JsonWriter jw, HarFileEntry entry)
    {
        jw.WriteStartObject("request");
        try
        {
            jw.WriteString("method", entry.ReqMethod);
            jw.WriteString("url", entry.ReqUri);
            jw.WriteString("httpVersion", entry.ReqHttpVersion);
            WriteCookies(jw, entry.ReqCookies);
            WriteHeaders(jw, entry.ReqHeaders);
            WriteQueryString(jw, entry.ReqUriQuery);
            jw.WriteNumber("headersSize", 0);
            // With no request body, bodySize is 0 and no postData object is written.
            jw.WriteNumber("bodySize", entry.ReqBody?.Length ?? 0L);

            if (entry.ReqBody is { } reqBody)
                await WritePostDataAsync(jw, reqBody).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            jw.WriteString("comment", ex.ToString());
        }
        finally
        {
            jw.WriteEndObject();
        }
    }

    private async Task WriteEntryResponseAsync(Utf8JsonWriter jw, HarFileEntry entry)
    {
        // Written on the entry object, just before "response" opens.
        if (entry.RspSecure)
            jw.WriteString("_securityState", "secure");

        jw.WriteStartObject("response");
        try
        {
            jw.WriteNumber("status", entry.RspStatus);
            jw.WriteString("statusText", entry.RspStatusText);
            jw.WriteString("httpVersion", entry.RspHttpVersion);
            WriteCookies(jw, entry.RspCookies);
            WriteHeaders(jw, entry.RspHeaders);
            // Uses the last Location value, or an empty string when there is none.
            jw.WriteString("redirectURL", entry.RspHeaders.GetValueOrDefault("Location")?.LastOrDefault() ?? string.Empty);
            jw.WriteNumber("headersSize", -1);
            jw.WriteNumber("bodySize", entry.RspBody.Length);
            await WriteContentAsync(jw, entry.RspBody).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            jw.WriteString("comment", ex.ToString());
        }
        finally
        {
            jw.WriteEndObject();
        }
    }

    private void WriteEntryTimings(Utf8JsonWriter jw, HarFileEntry entry)
    {
        jw.WriteStartObject("timings");
        try
        {
            jw.WriteNumber("blocked", entry.MsToBegin);
            jw.WriteNumber("send", entry.MsToSend);
            jw.WriteNumber("wait", entry.MsToReceive);
            jw.WriteNumber("receive", entry.MsToComplete);
        }
        finally
        {
            jw.WriteEndObject();
        }
    }

    /// <summary>
    /// Each value becomes its own name/value object, so a header with two values yields two
    /// objects.
    /// </summary>
    private void WriteHeaders(Utf8JsonWriter jw, IReadOnlyDictionary<string, IReadOnlyList<string>> headers)
    {
        jw.WriteStartArray("headers");
        try
        {
            foreach (var (key, values) in headers)
                foreach (var value in values)
                {
                    jw.WriteStartObject();
                    try
                    {
                        jw.WriteString("name", key);
                        jw.WriteString("value", value);
                    }
                    finally
                    {
                        jw.WriteEndObject();
                    }
                }
        }
        finally
        {
            jw.WriteEndArray();
        }
    }

    private void WriteCookies(Utf8JsonWriter jw, CookieCollection? cookies)
    {
        jw.WriteStartArray("cookies");
        try
        {
            // A null collection produces an empty array.
            foreach (var cookie in cookies?.Cast<Cookie>() ?? Array.Empty<Cookie>())
            {
                jw.WriteStartObject();
                try
                {
                    jw.WriteString("name", cookie.Name);
                    jw.WriteString("value", cookie.Value);
                    jw.WriteString("path", cookie.Path);
                    jw.WriteString("domain", cookie.Domain);
                    // "O" is the round-trip format; an unset Cookie.Expires is DateTime.MinValue.
                    jw.WriteString("expires", cookie.Expires.ToString("O"));
                    jw.WriteBoolean("httpOnly", cookie.HttpOnly);
                    jw.WriteBoolean("secure", cookie.Secure);
                    jw.WriteString("comment", cookie.Comment);
                }
                finally
                {
                    jw.WriteEndObject();
                }
            }
        }
        finally
        {
            jw.WriteEndArray();
        }
    }

    /// <summary>
    /// Each value under a key is written separately, so a key holding two values gives two objects
    /// with the same name.
    /// </summary>
    private void WriteQueryString(Utf8JsonWriter jw, ILookup<string, string> reqQuery)
    {
        jw.WriteStartArray("queryString");
        try
        {
            foreach (var requestQueryKeyValue in reqQuery)
                foreach (var requestQueryValue in requestQueryKeyValue)
                {
                    jw.WriteStartObject();
                    try
                    {
                        jw.WriteString("name", requestQueryKeyValue.Key);
                        jw.WriteString("value", requestQueryValue);
                    }
                    finally
                    {
                        jw.WriteEndObject();
                    }
                }
        }
        finally
        {
            jw.WriteEndArray();
        }
    }

    private async Task WritePostDataAsync(Utf8JsonWriter jw, LoggableHttpContent reqBody)
    {
        jw.WriteStartObject("postData");
        try
        {
            jw.WriteString("mimeType", reqBody.Headers.ContentType?.ToString() ?? string.Empty);
            // The text is read from the copied body's stored stream, not from the original
            // request.
            jw.WriteString("text", await reqBody.SerializeAsUtf8Async().ConfigureAwait(false));
        }
        catch (Exception ex)
        {
            jw.WriteString("comment", ex.ToString());
        }
        finally
        {
            jw.WriteEndObject();
        }
    }

    private async Task WriteContentAsync(Utf8JsonWriter jw, LoggableHttpContent rspBody)
    {
        jw.WriteStartObject("content");
        try
        {
            // Size is the stored byte length of the copied body.
            jw.WriteNumber("size", rspBody.Length);
            jw.WriteString("mimeType", rspBody.Headers.ContentType?.ToString() ?? string.Empty);
            jw.WriteString("text", await rspBody.SerializeAsUtf8Async().ConfigureAwait(false));
        }
        catch (Exception ex)
        {
            jw.WriteString("comment", ex.ToString());
        }
        finally
        {
            jw.WriteEndObject();
        }
    }
}
