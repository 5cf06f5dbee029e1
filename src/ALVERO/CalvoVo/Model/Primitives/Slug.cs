/*
 * Turns arbitrary text into a slug in which letters and digits are lowercased and kept, and each
 * run of other characters becomes a single separator, which is a dash by default. The struct
 * stores only the generated string, converts implicitly to and from string, and compares and
 * hashes by that string.
 */
using System.Text;

namespace ALVERO.CalvoVo.Model.Primitives;

/// <summary>
/// Slog is a word deriving from the making of the printing press, and it is a reference of the slog that at the end of a line.fb
/// </summary>
public readonly struct Slug
{
    private readonly string _slug;

    public Slug(char separator, string originalString)
    {
        _slug = Generate(separator, originalString);
    }
    public Slug(string originalString) : this('-', originalString)
    { 
    }

    /// <summary>
    /// For example, "Hello, World!" gives "hello-world-": the comma appends a dash and clears
    /// lastWasLetterOrDigit, so the space adds nothing, and the trailing "!" still adds a
    /// separator. Non-alphanumeric characters at the start add nothing.
    /// </summary>
    public static string Generate(char separator, string originalString)
    {
        StringBuilder builder = new();
        bool lastWasLetterOrDigit = false;
        foreach (char c in originalString)
        {
            if (char.IsLetterOrDigit(c))
            {
                builder.Append(char.ToLower(c));
                lastWasLetterOrDigit = true;
            }
            else if (lastWasLetterOrDigit)
            {
                builder.Append(separator);
                lastWasLetterOrDigit = false;
            }
        }
        return builder.ToString();
    }

    public static string Generate(string originalString) 
        => Generate('-', originalString);

    /// <exclude />
    public override bool Equals(object? obj) => 
        obj is Slug other ? string.Equals(_slug, other._slug) : _slug.Equals(obj);

    /// <exclude />
    public override string ToString() => _slug;

    /// <exclude />
    public override int GetHashCode() => _slug.GetHashCode();
    public static implicit operator string(Slug slug) => slug.ToString();
    /// <summary>
    /// Converting from a string runs it through Generate, so the slug's text can differ from the
    /// source.
    /// </summary>
    public static implicit operator Slug(string originalString) => new(originalString);
    public static bool operator ==(Slug left, Slug right) => left.Equals(right);
    public static bool operator !=(Slug left, Slug right) => !(left == right);
}
