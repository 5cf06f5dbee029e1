/*
 * Pairs text with its markup format and renders it as HTML or plain text. ToString picks the
 * rendering from SerializeAsPlainText, and equality compares raw content when the formats match,
 * otherwise the rendered strings.
 */
using System.Text.Encodings.Web;

namespace ALVERO.CalvoVo.Model.Primitives;

public readonly record struct MarkupString(string Content, MarkupFormat Format)
{
    /// <summary>
    /// Plain text is HTML-encoded, while HTML and RTF content are returned unchanged.
    /// </summary>
    public string ToHtml() => Format switch
    {
        MarkupFormat.Html      => Content,
        MarkupFormat.Rtf       => Content,
        MarkupFormat.PlainText => HtmlEncoder.Default.Encode(Content),
        _                      => throw new ArgumentOutOfRangeException()
    };

    public string ToPlainText() => Format switch
    {
        MarkupFormat.Html      => throw new NotImplementedException(),
        MarkupFormat.Rtf       => throw new NotImplementedException(),
        MarkupFormat.PlainText => Content,
        _                      => throw new ArgumentOutOfRangeException()
    };
    public override string ToString() =>
        SerializeAsPlainText ? ToPlainText() : ToHtml();

    public bool SerializeAsPlainText { get; init; } = false;

    /// <summary>
    /// SerializeAsPlainText is not compared directly, but when formats differ it decides how each
    /// side renders through ToString.
    /// </summary>
    public bool Equals(MarkupString other)
    {
        if (Format == other.Format)
            return Content == other.Content;

        // non ha senso ovviamente
        return ToString() == other.ToString(); 
    }

    // Equality may compare rendered output across formats, so no field can be hashed consistently.
    public override int GetHashCode() => 0;
}
