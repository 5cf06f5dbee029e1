/*
 * Holds a WordPress media item as deserialized from JSON, including nested size details that give
 * the source URL, height, width and MIME type of the full, medium and thumbnail renditions.
 */
using System;
using System.Text.Json.Serialization;

namespace ALVERO.CalvoVo.Model.Internals;

internal sealed record WpMedia
{
    [JsonInclude] public DateTimeOffset? DateGmt { get; init; }
    /// <summary>
    /// JsonInclude lets the serializer fill these private init setters, so their values come only
    /// from the JSON.
    /// </summary>
    [JsonInclude] public WpMediaDetails MediaDetails { get; private init; }
    [JsonInclude] public WpMediaStatus? Status { get; init; }
    [JsonInclude] public WpMediaType MediaType { get; init; }
    [JsonInclude] public int? Id { get; private init; }
    [JsonInclude] public object? Caption { get; init; }
    [JsonInclude] public string? AltText { get; init; }
    [JsonInclude] public string? MimeType { get; private init; }
    [JsonInclude] public string? Slug { get; init; }

    /// <summary>
    /// These are value-type records, so a size missing from the JSON stays default, with a null
    /// SourceUrl and zero height and width.
    /// </summary>
    public readonly record struct WpMediaDetails
    {
        [JsonInclude] public WpMediaDetailsSizes Sizes { get; private init; }
    }

    public readonly record struct WpMediaDetailsSizes
    {
        [JsonInclude] public WpMediaDetailsSize Full { get; private init; }
        [JsonInclude] public WpMediaDetailsSize Medium { get; private init; }
        [JsonInclude] public WpMediaDetailsSize Thumbnail { get; private init; }
    }

    public readonly record struct WpMediaDetailsSize
    {
        [JsonInclude] public Uri SourceUrl { get; private init; }
        [JsonInclude] public int Height { get; private init; }
        [JsonInclude] public int Width { get; private init; }
        [JsonInclude] public string? MimeType { get; private init; }
    }
}
