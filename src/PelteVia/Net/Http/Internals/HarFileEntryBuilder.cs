/*
 * Collects the timing, request and response data of one HTTP exchange so a HarFileEntry can later
 * be built from it. A builder records InitAt when created; a request capture (sync or async) then
 * stamps BeganAt, copies the request body, reads method, URI, headers and cookies, and stamps
 * SentAt. A response capture stamps ReceivedAt, reads status and headers, copies the body and
 * stamps CompletedAt, while CaptureRequestException fills the same response fields from a thrown
 * exception instead. The four CaptureRequest/CaptureResponse methods do nothing and return false
 * when the options carry no HarJsonWriter.
 */
using System.Net;

namespace PelteVia.Net.Http.Internals;

internal class HarFileEntryBuilder
{
    private readonly HttpClientHandler _handler;
    private readonly LoggedHttpClientOptions _options;

    public HarFileEntryBuilder(HttpClientHandler handler, LoggedHttpClientOptions options)
    {
        _handler = handler;
        _options = options;

        // InitAt is fixed here and is the only timestamp that cannot be set afterwards.
        InitAt = DateTime.UtcNow;
    }

    public DateTime InitAt { get; }
    public DateTime BeganAt { get; set; }
    public DateTime SentAt { get; set; }
    public DateTime ReceivedAt { get; set; }
    public DateTime CompletedAt { get; set; }

    /// <summary>
    /// The null! properties stay null until CaptureRequestCore or a response capture assigns them.
    /// </summary>
    public string ReqMethod { get; private set; } = null!;
    public Uri ReqUri { get; private set; } = null!;
    public Version ReqHttpVersion { get; private set; } = null!;
    public IEnumerable<KeyValuePair<string, IEnumerable<string>>> ReqHeaders { get; private set; } = null!;
    public CookieCollection ReqCookies { get; private set; } = null!;
    public LoggableHttpContent? ReqBody { get; private set; }

    public int RspStatus { get; private set; }
    public string RspStatusText { get; private set; } = null!;
    public Version? RspHttpVersion { get; private set; }
    public IEnumerable<KeyValuePair<string, IEnumerable<string>>> RspHeaders { get; private set; } = null!;
    /// <summary>
    /// Assigned only when the response has Content, or by CaptureRequestException.
    /// </summary>
    public LoggableHttpContent RspBody { get; private set; } = null!;
    /// <summary>
    /// Set from the request scheme during request capture and cleared by CaptureRequestException.
    /// </summary>
    public bool RspSecure { get; private set; }

    public async ValueTask<bool> CaptureRequestAsync(HttpRequestMessage httpRequest, CancellationToken cancellationToken)
    {
        if (_options.HarJsonWriter is null)
            return false;

        // BeganAt is taken before the body copy, so copying time falls between BeganAt and SentAt.
        BeganAt = DateTime.UtcNow;

        if (httpRequest.Content is { } httpReqBody)
            ReqBody = await LoggableHttpContent.CreateAsync(httpReqBody, _options, cancellationToken).ConfigureAwait(false);

        // Runs after the copy because the header merge needs the copied body's headers.
        CaptureRequestCore(httpRequest, ReqBody);
        SentAt = DateTime.UtcNow;

        return true;
    }

    public bool CaptureRequest(HttpRequestMessage httpRequest, CancellationToken cancellationToken)
    {
        if (_options.HarJsonWriter is null)
            return false;

        BeganAt = DateTime.UtcNow;

        if (httpRequest.Content is { } httpReqBody)
            ReqBody = LoggableHttpContent.Create(httpReqBody, _options, cancellationToken);

        CaptureRequestCore(httpRequest, ReqBody);
        SentAt = DateTime.UtcNow;

        return true;
    }

    private void CaptureRequestCore(HttpRequestMessage httpRequest, LoggableHttpContent? body)
    {
        ReqMethod = httpRequest.Method.ToString();
        ReqUri = httpRequest.RequestUri!;
        ReqHttpVersion = httpRequest.Version;
        ReqHeaders = httpRequest.Headers;
        // Content headers such as Content-Type live on the content rather than the request, so
        // they are appended; Concat is deferred and is read only when enumerated.
        if (body != null)
            ReqHeaders = ReqHeaders.Concat(body.Headers);

        // Cookies are looked up in the handler's container for this URI at capture time.
        ReqCookies = _handler.CookieContainer.GetCookies(httpRequest.RequestUri!);
        RspSecure = httpRequest.RequestUri?.Scheme is "https" or "ftps" or "wss" or "sftp" or "ssh";
    }

    public async ValueTask<bool> CaptureResponseAsync(HttpResponseMessage httpResponse, CancellationToken cancellationToken)
    {
        if (_options.HarJsonWriter is null)
            return false;

        // ReceivedAt is stamped inside the core step, before the body copy, so reading the body
        // falls between ReceivedAt and CompletedAt.
        CaptureResponseCore(httpResponse);
        if (httpResponse.Content is { } httpRspBody)
            RspBody = await LoggableHttpContent.CreateAsync(httpRspBody, _options, cancellationToken).ConfigureAwait(false);
        CompletedAt = DateTime.UtcNow;

        return true;
    }

    public bool CaptureResponse(HttpResponseMessage httpResponse, CancellationToken cancellationToken)
    {
        if (_options.HarJsonWriter is null)
            return false;

        CaptureResponseCore(httpResponse);
        if (httpResponse.Content is { } httpRspBody)
            RspBody = LoggableHttpContent.Create(httpRspBody, _options, cancellationToken);
        CompletedAt = DateTime.UtcNow;

        return true;
    }

    private void CaptureResponseCore(HttpResponseMessage httpResponse)
    {
        ReceivedAt = DateTime.UtcNow;
        RspStatus = (int)httpResponse.StatusCode;
        // ReasonPhrase can be null; the fallback is the enum name, so 404 gives "NotFound", and an
        // undefined code such as 599 gives "599".
        RspStatusText = httpResponse.ReasonPhrase ?? httpResponse.StatusCode.ToString("G");
        RspHttpVersion = httpResponse.Version;
        // Response, content and trailing headers are joined into one deferred sequence.
        RspHeaders = httpResponse.Headers.Concat(httpResponse.Content.Headers).Concat(httpResponse.TrailingHeaders);
    }

    public void CaptureRequestException(Exception ex)
    {
        // A failed exchange pins ReceivedAt and CompletedAt to SentAt, uses status 0 and the
        // exception type as status text, and carries ex.ToString() as the body.
        ReceivedAt = SentAt;
        RspStatus = 0;
        RspStatusText = ex.GetType().FullName ?? ex.GetType().Name;
        RspHttpVersion = null;
        var exContent = new StringContent(ex.ToString());
        RspHeaders = SerializeExceptionAsHeaders(ex, "Exception-");
        RspBody = LoggableHttpContent.Create(exContent, _options, CancellationToken.None);
        RspSecure = false;
        CompletedAt = SentAt;
    }

    /// <summary>
    /// An ArgumentException whose inner exception is an IOException yields "Exception-$Class",
    /// "Exception-Message" and so on, then "Exception-InnerException-$Class"; each nesting level
    /// adds "InnerException-" to the prefix. Null Source or HelpLink and an HResult of 0 are
    /// skipped. Being an iterator, nothing runs until the headers are enumerated.
    /// </summary>
    private IEnumerable<KeyValuePair<string, IEnumerable<string>>> SerializeExceptionAsHeaders(Exception ex, string prefix = "Exception-")
    {
        KeyValuePair<string, IEnumerable<string>> MakeHeader(string key, string value) => new(prefix + key, new[] { value });

        yield return MakeHeader("$Class", ex.GetType().Name);
        if (ex.GetType().FullName is { } exClassPath)
            yield return MakeHeader("$ClassPath", exClassPath);
        if (ex.Source is { } exSource)
            yield return MakeHeader("Source", exSource);
        yield return MakeHeader("Message", ex.Message);
        if (ex.HResult != 0)
            yield return MakeHeader("HResult", $"{ex.HResult}");
        if (ex.HelpLink is { } exHelpLink)
            yield return MakeHeader("HelpLink", exHelpLink);
        if (ex.InnerException is { } innerException)
            foreach (var header in SerializeExceptionAsHeaders(innerException, $"{prefix}InnerException-"))
                yield return header;
    }

    internal HarFileEntry Build()
    {
        // The entry is constructed from the builder itself.
        return new HarFileEntry(this);
    }
}
