using System.Diagnostics;
using PelteVia;

namespace ALVERO.CalvoVo.Model.Internals;

/// <summary>
/// The debugger shows the same "id-slug" text as ToString.
/// </summary>
[DebuggerDisplay($$"""{{{nameof(ToString)}}()}""")]
public readonly ref struct WooImageData
{
    /// <summary>
    /// Gets the WordPress media ID.
    /// </summary>
    public int? WpMediaId { get; }

    /// <summary>
    /// Gets the EvoWHM slug, which must fall back to <c>external</c> if there's no value available.
    /// </summary>
    public EvoImageSlug Slug { get; }

    public WooImageData(int? wpMediaId, EvoImageSlug slug)
    {
        WpMediaId = wpMediaId;
        Slug      = slug;
    }

    /// <summary>
    /// Attempts to parse the provided <paramref name="image"/>, deriving the media i.d. and EvoWHM two-letter slug from the
    /// image's <see cref="WooImage.Alt"/> if possible, falling back to <see cref="EvoImageSlug.EXT"/> if none is
    /// available.
    /// </summary>
    /// <param name="image">The WooCommerce image.</param>
    /// <param name="result">The output value.</param>
    /// <returns><c>true</c> if parsing succeeded, or <c>false</c> on failure (returns <c>default</c>).</returns>
    public static bool TryParse(WooImage? image, out WooImageData result)
    {
        result = default;

        // Alt -- the pre-existing data field that will be populated with our two-letter slug for interop purposes
        if (image?.Alt is not (not null and not [])) return false;

        var                span = image.Alt.AsSpan();
        // The dash must exist and not be first, so "-xx" and "12" fail; ToVar captures the index
        // for later slicing.
        if (span.IndexOf('-').ToVar(out var indexOfDash) is < 1) return false;

        // A non-numeric prefix keeps parsing going with a null media id, so "ab-xx" can still
        // succeed.
        int? media = int.TryParse(span[..indexOfDash], out var i)
                   ? i
                   : null;

        // Everything after the first dash is the slug, for example "42-xx" gives media 42 and slug
        // "xx" if that slug parses.
        span = span[(indexOfDash + 1)..];
        if (!EvoImageSlug.TryParse(span, out var slug)) return false;

        result = new(media, slug);
        return true;
    }

    /// <summary>
    /// Same as <see cref="TryParse"/>, except "safe".
    /// </summary>
    /// <param name="image">The image to parse.</param>
    /// <returns>
    /// The result, or <c>default</c> on failure. Note that this will will therefore appear to be the same thing as
    /// parsing an invalid Alt field (which is <b>also</b> <c>default</c>), because the operation was not successful.
    /// </returns>
    public static WooImageData Parse(WooImage image) => TryParse(image, out var result)
                                                            ? result
                                                            : default;

    /// <inheritdoc />
    public override string ToString()
        => WpMediaId?.ToString() is {} i
               ? $$"""{{i}}-{{Slug}}"""
               : null!;
}
