using System.Text.Json;
using Microsoft.Extensions.Logging;
using PelteVia.IO;

namespace PelteVia.Net.Http;

/// <summary>
/// Options of a <see cref="LoggedHttpClient"/>: every exchange goes to <paramref name="Logger"/>;
/// with a <paramref name="HarPath"/> (or a <see cref="HarJsonWriter"/>) it is also archived as HAR.
/// </summary>
public sealed record LoggedHttpClientOptions(ILogger Logger, PathString? HarPath)
{
    /// <summary>
    /// Where the archive is written; when null and HarPath is set, the client opens the file itself.
    /// </summary>
    public Utf8JsonWriter? HarJsonWriter { get; init; }

    public HarCreatorInfo HarCreator { get; init; } = HarCreatorInfo.Default;

    /// <summary>
    /// Bounds the bodies held for the archive; one slot per body, released when the body is freed.
    /// </summary>
    public SemaphoreSlim? RateLimiter { get; init; }

    /// <summary>Bodies of unknown length are buffered in a temporary file instead of memory.</summary>
    public bool HttpContentToFileIfLengthUnspecified { get; init; }

    /// <summary>Bodies of this length or more are buffered in a temporary file.</summary>
    public long HttpContentToFileBeyond { get; init; } = 4L << 20;
}
