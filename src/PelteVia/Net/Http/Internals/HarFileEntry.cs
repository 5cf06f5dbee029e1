/*
 * Turns a builder's captured timestamps, request and response into the fixed values a HAR writer
 * reads. These are the phase durations, the version strings, case-insensitive header dictionaries
 * and the cookies parsed from the response. The entry owns both buffered bodies and frees them in
 * DisposeAsync.
 */
using System.Net;

namespace PelteVia.Net.Http.Internals;

/// <summary>
/// One finished exchange as the HAR writer reads it; disposing it releases the buffered bodies.
/// </summary>
internal sealed class HarFileEntry : IAsyncDisposable
{
    public HarFileEntry(HarFileEntryBuilder b)
    {
        BeganAt = b.BeganAt;
        // Each duration is the gap between two consecutive builder timestamps, so the four add up
        // to CompletedAt minus InitAt. For example, an InitAt of 10:00:00.000 and a BeganAt of
        // 10:00:00.005 give a MsToBegin of 5.
        MsToBegin = (b.BeganAt - b.InitAt).TotalMilliseconds;
        MsToSend = (b.SentAt - b.BeganAt).TotalMilliseconds;
        MsToReceive = (b.ReceivedAt - b.SentAt).TotalMilliseconds;
        MsToComplete = (b.CompletedAt - b.ReceivedAt).TotalMilliseconds;

        ReqMethod = b.ReqMethod;
        ReqUri = b.ReqUri.AbsoluteUri;
        ReqUriQuery = b.ReqUri.GetQueryParameters();
        // A null version becomes "", and 1.1 becomes "HTTP/1.1".
        ReqHttpVersion = HttpVersion(b.ReqHttpVersion);
        ReqCookies = b.ReqCookies;
        ReqHeaders = ToDictionary(b.ReqHeaders);
        ReqBody = b.ReqBody;

        RspStatus = b.RspStatus;
        RspStatusText = b.RspStatusText;
        RspHttpVersion = HttpVersion(b.RspHttpVersion);
        RspHeaders = ToDictionary(b.RspHeaders);
        RspBody = b.RspBody;
        RspSecure = b.RspSecure;

        // Cookies set by the response are read back from its Set-Cookie headers.
        var cookies = new CookieContainer();
        // The lookup ignores case because RspHeaders is keyed case-insensitively. Each value is
        // parsed against the request URI, which supplies the default domain and path. A malformed
        // value is skipped rather than failing the whole entry.
        foreach (var setCookie in RspHeaders.GetValueOrDefault("Set-Cookie") ?? [])
            try { cookies.SetCookies(b.ReqUri, setCookie); } catch (CookieException) { }
        RspCookies = cookies.GetAllCookies();
    }

    public DateTime BeganAt { get; }
    public double MsToBegin { get; }
    public double MsToSend { get; }
    public double MsToReceive { get; }
    public double MsToComplete { get; }

    public string ReqMethod { get; }
    public string ReqUri { get; }
    public ILookup<string, string> ReqUriQuery { get; }
    public string ReqHttpVersion { get; }
    public CookieCollection? ReqCookies { get; }
    public IReadOnlyDictionary<string, IReadOnlyList<string>> ReqHeaders { get; }
    public LoggableHttpContent? ReqBody { get; }

    public int RspStatus { get; }
    public string RspStatusText { get; }
    public string RspHttpVersion { get; }
    public CookieCollection? RspCookies { get; }
    public IReadOnlyDictionary<string, IReadOnlyList<string>> RspHeaders { get; }
    public LoggableHttpContent RspBody { get; }
    public bool RspSecure { get; }

    private static string HttpVersion(Version? version) => version is null ? string.Empty : $"HTTP/{version}";

    /// <summary>
    /// Keys differing only in case merge into one entry, keeping their values in order. For
    /// example, "X-A": [1] and "x-a": [2] become "X-A": [1, 2].
    /// </summary>
    private static IReadOnlyDictionary<string, IReadOnlyList<string>> ToDictionary(IEnumerable<KeyValuePair<string, IEnumerable<string>>> headers) =>
        headers.GroupBy(h => h.Key, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<string>)g.SelectMany(h => h.Value).ToList(), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// ReqBody is null when the request had no content. Disposal is synchronous, so a completed
    /// ValueTask is returned.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        ReqBody?.Dispose();
        RspBody.Dispose();
        return default;
    }
}
