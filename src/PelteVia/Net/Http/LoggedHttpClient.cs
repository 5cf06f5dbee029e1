using PelteVia.Net.Http.Internals;

namespace PelteVia.Net.Http;

/// <summary>
/// An <see cref="HttpClient"/> that logs every exchange and, when asked, archives it in a HAR file.
/// </summary>
public class LoggedHttpClient : HttpClient, IAsyncDisposable
{
    private readonly LoggedHttpMessageHandler _handler;

    public LoggedHttpClient(LoggedHttpClientOptions options) : this(new LoggedHttpMessageHandler(options)) { }

    private LoggedHttpClient(LoggedHttpMessageHandler handler) : base(handler, true) => _handler = handler;

    /// <summary>
    /// Waits until the archive writer has taken every entry queued so far.
    /// </summary>
    public ValueTask FlushAsync(CancellationToken cancellationToken = default) => _handler.FlushAsync(cancellationToken);

    /// <summary>
    /// Closes the archive (so the file is complete JSON) before disposing the client.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await _handler.CloseHarAsync().ConfigureAwait(false);
        Dispose();
        GC.SuppressFinalize(this);
    }
}
