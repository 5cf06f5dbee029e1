/*
 * A link for dialog markup: an href with optional display text, encoded into markup once.
 */
using System.Runtime.CompilerServices;

namespace ALVERO.UI.Elements.Dialogs.Primitives;

public readonly record struct AlveroDialogUrl(string HRef, AlveroDialogMarkup? DisplayText = null)
{
    /// <summary>
    /// Computed from the constructor arguments at construction; AsMarkup and the implicit
    /// conversion both return this stored value.
    /// </summary>
    private readonly AlveroDialogMarkup asMarkup = AlveroDialogMarkup.EncodeUrl(HRef, DisplayText);

    
    public string HRef { get; init; } = HRef;

    public AlveroDialogMarkup? DisplayText { get; init; } = DisplayText;

    public AlveroDialogMarkup AsMarkup => asMarkup;

    public static AlveroDialogMarkup Encode(string href, AlveroDialogMarkup? displayText = null)
        => AlveroDialogMarkup.EncodeUrl(href, displayText);

    public static implicit operator AlveroDialogMarkup(AlveroDialogUrl url) => url.AsMarkup;
    /// <summary>
    /// Returns the raw href, not the encoded markup.
    /// </summary>
    public override string ToString() => HRef;
}
