/*
 * Models one product variation for JSON reading and writing, with state fixed after construction
 * through init accessors, except for a parent link set later through the variant interface. Its
 * custom Equals accepts a description wrapped in a single paragraph tag, lets a null Sku match any
 * Sku, and never looks at the two timestamps or the parent. PrintMembers supplies the member text
 * that the record's ToString shows.
 */
using System.Text;
using System.Text.Json.Serialization;
using ALVERO.CalvoVo.Model.Remote;

namespace ALVERO.CalvoVo.Model;

public record WooProductVariation : BaseWooEntity, IRemoteVarianteArticolo
{
    private readonly string? sku;
    private readonly WooHtmlString description;
    private readonly List<WooProductVariationAttribute> attributes;
    private readonly DateTime? dateCreatedGmt;
    private readonly DateTime? dateModifiedGmt;
    private readonly WooImage? image;
    private readonly bool? manageStock;
    private readonly IList<WooMetaData>? metaData;
    private readonly Uri? permalink;
    private readonly WooNumeric? regularPrice;
    private readonly int? shippingClassId;
    private readonly WooProductStatus? status;
    private readonly int? stockQuantity;
    private readonly string? taxClass;
    private readonly WooTaxStatus? taxStatus;
    private readonly WooNumeric weight;
    /// <summary>
    /// Not serialized and not part of equality, hashing or printing; it is read and written only
    /// through IRemoteVarianteArticolo.Parent.
    /// </summary>
    private IRemoteArticolo? parent;

    public WooProductVariation() { }

    /// <summary>
    /// Sets only Sku and Description; every other field keeps its default, so Attributes and the
    /// nullable members start as null.
    /// </summary>
    public WooProductVariation(string? Sku, WooHtmlString Description)
    {
        sku = Sku;
        description = Description;
    }

    public virtual bool Equals(WooProductVariation? other)
    {
        if (other is null)
            return false;
        
        if (ReferenceEquals(this, other)) 
            return true;

        // Descriptions are compared as HTML so that a wrapped form matches a bare one: "Red shirt"
        // equals "<p>Red shirt</p>\n" in either direction, but not a wrapper without the trailing
        // newline.
        var desc1 = description.ToHtml();
        var desc2 = other.Description.ToHtml();

        // A null Sku on this side passes the Sku clause whatever the other Sku is, for example
        // "A1"; the timestamps and parent are not compared, and both lists go through Compare in
        // order.
        return Id == other.Id 
               && (desc1 == desc2 || desc1 == $"<p>{desc2}</p>\n" || $"<p>{desc1}</p>\n" == desc2)
               && this.Image == other.Image
               && this.ManageStock == other.ManageStock
               && this.Permalink == other.Permalink
               && ShippingClassId == other.ShippingClassId
               && (Sku is null || Sku == other.Sku)
               && Status == other.Status
               && StockQuantity == other.StockQuantity
               && TaxClass == other.TaxClass
               && TaxStatus == other.TaxStatus
               && Weight == other.Weight
               && RegularPrice == other.RegularPrice
               && Compare(Attributes, other.Attributes)
               && Compare(MetaData, other.MetaData);
    }

    [JsonInclude]
    public string? Sku
    {
        get => sku;
        init => sku = value;
    }

    protected override Type EqualityContract => typeof(WooProductVariation);

    [JsonInclude]
    public WooHtmlString Description
    {
        get => description;
        init => description = value;
    }

    [JsonInclude]
    public List<WooProductVariationAttribute> Attributes
    {
        get => attributes;
        init => attributes = value;
    }

    /// <summary>
    /// Hides the base member of the same name; JsonInclude lets System.Text.Json fill it through
    /// the private init, as with DateModifiedGmt and Permalink.
    /// </summary>
    [JsonInclude]
    public new DateTime? DateCreatedGmt
    {
        get => dateCreatedGmt;
        private init => dateCreatedGmt = value;
    }

    [JsonInclude]
    public DateTime? DateModifiedGmt
    {
        get => dateModifiedGmt;
        private init => dateModifiedGmt = value;
    }

    [JsonInclude]
    public WooImage? Image
    {
        get => image;
        init => image = value;
    }

    [JsonInclude]
    public bool? ManageStock
    {
        get => manageStock;
        init => manageStock = value;
    }

    [JsonInclude]
    public IList<WooMetaData>? MetaData
    {
        get => metaData;
        init => metaData = value;
    }

    [JsonInclude]
    public Uri? Permalink
    {
        get => permalink;
        private init => permalink = value;
    }

    [JsonInclude]
    public WooNumeric? RegularPrice
    {
        get => regularPrice;
        init => regularPrice = value;
    }

    [JsonInclude]
    public int? ShippingClassId
    {
        get => shippingClassId;
        init => shippingClassId = value;
    }

    [JsonInclude]
    public WooProductStatus? Status
    {
        get => status;
        init => status = value;
    }

    [JsonInclude]
    public int? StockQuantity
    {
        get => stockQuantity;
        init => stockQuantity = value;
    }

    [JsonInclude]
    public string? TaxClass
    {
        get => taxClass;
        init => taxClass = value;
    }

    [JsonInclude]
    public WooTaxStatus? TaxStatus
    {
        get => taxStatus;
        init => taxStatus = value;
    }

    [JsonInclude]
    public WooNumeric Weight
    {
        get => weight;
        init => weight = value;
    }

    /// <summary>
    /// Implemented explicitly, so it is reachable only through an IRemoteVarianteArticolo
    /// reference; unlike the other members it has a set accessor, so it can change after
    /// construction.
    /// </summary>
    [JsonIgnore]
    IRemoteArticolo? IRemoteVarianteArticolo.Parent
    {
        get => this.parent;
        set => this.parent = value;
    }

    public override string? ToString() => base.ToString();

    /// <summary>
    /// Adds ", " after the base members only when base.PrintMembers reports it wrote some, then
    /// appends this type's members as "Sku = A1, Description = ..."; it returns true because it
    /// always writes. The lists are interpolated with their own ToString, which for a List gives
    /// its type name, not its items.
    /// </summary>
    protected override bool PrintMembers(StringBuilder builder)
    {
        if (base.PrintMembers(builder))
            builder.Append(value: ", ");
        builder.Append(value: $"Sku = {Sku}");
        builder.Append(value: $", Description = {Description.ToString()}");
        builder.Append(value: $", Attributes = {Attributes}");
        builder.Append(value: $", DateCreatedGmt = {DateCreatedGmt.ToString()}");
        builder.Append(value: $", DateModifiedGmt = {DateModifiedGmt.ToString()}");
        builder.Append(value: $", Image = {Image}");
        builder.Append(value: $", ManageStock = {ManageStock.ToString()}");
        builder.Append(value: $", MetaData = {MetaData}");
        builder.Append(value: $", Permalink = {Permalink}");
        builder.Append(value: $", RegularPrice = {RegularPrice.ToString()}");
        builder.Append(value: $", ShippingClassId = {ShippingClassId.ToString()}");
        builder.Append(value: $", Status = {Status.ToString()}");
        builder.Append(value: $", StockQuantity = {StockQuantity.ToString()}");
        builder.Append(value: $", TaxClass = {TaxClass}");
        builder.Append(value: $", TaxStatus = {TaxStatus.ToString()}");
        builder.Append(value: $", Weight = {Weight.ToString()}");
        return true;
    }

    /// <summary>
    /// Leaves out the dates, the description and the Sku, which Equals does not compare exactly,
    /// so two equal variants always hash alike.
    /// </summary>
    public override int GetHashCode()
    {
        var hashCode = default(HashCode);
        // Only the list counts are hashed, or null when a list is null, so lists with the same
        // items in the same order always add the same value.
        hashCode.Add(Attributes?.Count);
        hashCode.Add(Id);
        hashCode.Add(Image);
        hashCode.Add(ManageStock);
        hashCode.Add(MetaData?.Count);
        hashCode.Add(Permalink);
        hashCode.Add(RegularPrice);
        hashCode.Add(ShippingClassId);
        hashCode.Add(Status);
        hashCode.Add(StockQuantity);
        hashCode.Add(TaxClass);
        hashCode.Add(TaxStatus);
        hashCode.Add(Weight);
        return hashCode.ToHashCode();
    }

    /// <summary>
    /// Yields the same two values the two-argument constructor takes.
    /// </summary>
    public void Deconstruct(out string? Sku, out WooHtmlString Description)
    {
        Sku = this.Sku;
        Description = this.Description;
    }

    /// <summary>
    /// Null equals only null; otherwise items must match by Equals in the same order, so [a, b]
    /// against [b, a] is false, and an empty list does not equal null.
    /// </summary>
    internal static bool Compare<T>(IEnumerable<T>? enumerable, IEnumerable<T>? comparand) =>
        enumerable is { } coll
            ? comparand is not null && coll.SequenceEqual(comparand)
            : comparand is null;
    
}
