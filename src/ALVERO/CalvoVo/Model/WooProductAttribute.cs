/*
 * Describes one product attribute: a name, its options, and the variation and visible flags, read
 * from and written to JSON. Equality and hashing cover the name, both flags and the options in
 * order, leaving the dates out. Static helpers build and recognise the variant attribute names,
 * "Variante" or "Variante (type)", and tell the colour attribute apart by name.
 */
namespace ALVERO.CalvoVo.Model;

public record WooProductAttribute : IWooProductAttributeBase, IEquatable<WooProductAttribute>
{
    private readonly System.Collections.Generic.List<string> options;
    private readonly System.Nullable<System.DateTimeOffset> dateCreatedGmt;
    private readonly System.Nullable<System.DateTimeOffset> dateModifiedGmt;
    private string name;
    private bool variation;
    private bool visible;

    /// <summary>
    /// Both flags start true. When the JSON carries variation or visible, their setters run after
    /// this constructor and overwrite the defaults. The given list is kept, not copied.
    /// </summary>
    [System.Text.Json.Serialization.JsonConstructor]
    public WooProductAttribute(string Name, System.Collections.Generic.List<string> Options)
    {
        this.options = Options;
        name = Name;
        variation = true;
        visible = true;
    }

    /// <summary>
    /// An attribute with no options yet.
    /// </summary>
    public WooProductAttribute(string Name) : this(Name, new List<string>()) { }

    /// <summary>
    /// An attribute with its one option, when there is one.
    /// </summary>
    public WooProductAttribute(string Name, string? Option) : this(Name, Option is { Length: > 0 } ? [Option] : new List<string>()) { }

    protected virtual Type EqualityContract
    {
        get => typeof(WooProductAttribute);
    }

    [System.Text.Json.Serialization.JsonInclude]
    public System.Collections.Generic.List<string> Options
    {
        get => this.options;
        init => this.options = value;
    }

    [System.Text.Json.Serialization.JsonInclude]
    public System.DateTimeOffset? DateCreatedGmt
    {
        get => this.dateCreatedGmt;
        private init => this.dateCreatedGmt = value;
    }

    [System.Text.Json.Serialization.JsonInclude]
    public System.DateTimeOffset? DateModifiedGmt
    {
        get => this.dateModifiedGmt;
        private init => this.dateModifiedGmt = value;
    }

    [System.Text.Json.Serialization.JsonInclude]
    public string Name
    {
        get => this.name;
        set => this.name = value;
    }

    [System.Text.Json.Serialization.JsonInclude]
    public bool Variation
    {
        get => this.variation;
        set => this.variation = value;
    }

    [System.Text.Json.Serialization.JsonInclude]
    public bool Visible
    {
        get => this.visible;
        set => this.visible = value;
    }


    #pragma warning disable CS8765 // Il tipo del parametro non è compatibile con l'override possibilmente Null.
    /// <summary>
    /// Renders as name and options, e.g. Colore [Rosso, Blu]. Flags and dates are omitted, and
    /// PrintMembers is not used here.
    /// </summary>
    public override string ToString() => $"{this.Name} [{string.Join(", ", Options)}]";

    /// <summary>
    /// Name, flags and each option in order go into the hash, so equal attributes hash alike.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Name);
        hash.Add(Variation);
        hash.Add(Visible);
        foreach (var option in Options ?? Enumerable.Empty<string>())
            hash.Add(option);

        return hash.ToHashCode();
    }

    /// <summary>
    /// Options are compared in order, so [S, M] and [M, S] differ. The dates are ignored, matching
    /// GetHashCode.
    /// </summary>
    public virtual bool Equals(WooProductAttribute? other)
    {
        if (other is null) return false;

        return this.Name == other.Name &&
            this.Variation == other.Variation &&
            this.Visible == other.Visible &&
            this.Options.SequenceEqual(other.Options);
    }
    #pragma warning restore CS8765 // Il tipo del parametro non è compatibile con l'override possibilmente Null.

    /// <summary>
    /// Accepts the plain name or any name framed by the prefix and suffix: "Variante" and "Variante
    /// (Taglia)" match, "Varianti" does not.
    /// </summary>
    internal static bool IsEvoVarAttr<TAttribute>(TAttribute attr) where TAttribute : IWooProductAttributeBase =>
        attr.Name == EvoVarAttrName || (attr.Name.StartsWith(EvoVarAttrNamePrefix) && attr.Name.EndsWith(EvoVarAttrNameSuffix));

    /// <summary>
    /// The inverse of IsEvoVarAttr: "Taglia" gives "Variante (Taglia)", while null or "" gives
    /// "Variante". Either result passes IsEvoVarAttr.
    /// </summary>
    internal static string GetVarAttrName(System.String? tipoVariante) =>
        tipoVariante is { Length: > 0 } ? EvoVarAttrNamePrefix + tipoVariante + EvoVarAttrNameSuffix : EvoVarAttrName;

    /// <summary>
    /// The variant attribute or the colour attribute: the attributes this code writes.
    /// </summary>
    internal static bool IsEvoVarAttrOrColors<TAttribute>(TAttribute attr) where TAttribute : IWooProductAttributeBase =>
        IsEvoVarAttr(attr) || attr.Name == EvoColorAttrName;

    internal const string EvoColorAttrName = "Colore";
    internal const string EvoVarAttrName = "Variante";
    private const string EvoVarAttrNamePrefix = "Variante (";
    private const string EvoVarAttrNameSuffix = ")";

    /// <summary>
    /// EnsureSufficientExecutionStack throws instead of overflowing the stack if printing nests too
    /// deeply. Options prints as the List's type name, not its items.
    /// </summary>
    protected virtual bool PrintMembers(System.Text.StringBuilder builder)
    {
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("Options = ");
        builder.Append((object?)this.Options);
        builder.Append(", DateCreatedGmt = ");
        builder.Append(this.DateCreatedGmt.ToString());
        builder.Append(", DateModifiedGmt = ");
        builder.Append(this.DateModifiedGmt.ToString());
        builder.Append(", Name = ");
        builder.Append((object?)this.Name);
        builder.Append(", Variation = ");
        builder.Append(this.Variation.ToString());
        builder.Append(", Visible = ");
        builder.Append(this.Visible.ToString());
        return true;
    }

    /// <summary>
    /// Runs for with-expressions. The options list is shared, not cloned, so adding to a copy's
    /// Options changes the original's as well.
    /// </summary>
    protected WooProductAttribute(WooProductAttribute original)
    {
        this.options = original.options;
        this.dateCreatedGmt = original.dateCreatedGmt;
        this.dateModifiedGmt = original.dateModifiedGmt;
        this.name = original.name;
        this.variation = original.variation;
        this.visible = original.visible;
    }

    public void Deconstruct(out string Name, out System.Collections.Generic.List<string> Options)
    {
        Name = this.Name;
        Options = this.Options;
    }
}
