/*
 * Holds a markup text plus optional links and renders them as one markup block for a dialog
 * section. A string or a markup value converts implicitly into a section with no links.
 */
using System.Runtime.CompilerServices;

namespace ALVERO.UI.Elements.Dialogs.Primitives;

public readonly record struct AlveroDialogMarkupSection
{
    readonly AlveroDialogUrl[]? bottomLinks;
    readonly AlveroDialogMarkup text;

    public AlveroDialogMarkupSection(AlveroDialogMarkup Text)
    {
        this.bottomLinks = null;
        this.text = Text;
    }

    
    public AlveroDialogMarkup Text
    {
        get => text;
        init => text = value;
    }

    public AlveroDialogUrl[]? BottomLinks
    {
        get => bottomLinks;
        init => bottomLinks = value;
    }

    public static implicit operator AlveroDialogMarkupSection(AlveroDialogMarkup markup) => new(markup);
    public static implicit operator AlveroDialogMarkupSection(string text) => new((AlveroDialogMarkup)text);

    public void Deconstruct(out AlveroDialogMarkup Text) => Text = this.Text;

    public AlveroDialogMarkup AsMarkup()
    {
        string? txt = this.Text.ToString();
        // Null BottomLinks joins an empty sequence and gives an empty string.
        string? links = string.Join("\n\n", this.BottomLinks?.Select(link => link.AsMarkup.ToString()) ?? Enumerable.Empty<string>());

        // Links are separated by blank lines and follow the text after another blank line: text
        // "A" with links L1 and L2 gives "A\n\nL1\n\nL2". With text only, Text is returned
        // unchanged; with neither, an empty markup.
        return (txt?.Length ?? 0, links?.Length ?? 0) switch
        {
            ( > 0, > 0) => new AlveroDialogMarkup(txt + "\n\n" + links),
            (_, > 0) => new AlveroDialogMarkup(links!),
            ( > 0, _) => this.Text,
            _ => (AlveroDialogMarkup)string.Empty
        };
    }

    public override string ToString() => (string)this.AsMarkup();

    internal static AlveroDialogUrl[] CombineLinks(AlveroDialogUrl[] aLinks, AlveroDialogUrl[] bLinks)
    {
        // Left uninitialized because the two copies fill every slot: 2 and 3 links give 5, with
        // aLinks first.
        AlveroDialogUrl[] combined = GC.AllocateUninitializedArray<AlveroDialogUrl>(aLinks.Length + bLinks.Length);
        aLinks.CopyTo(combined, 0);
        bLinks.CopyTo(combined, aLinks.Length);
        return combined;
    }
}
