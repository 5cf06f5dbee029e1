/*
 * Holds one product as read from and written to JSON: each property wraps a readonly field with an
 * init accessor, and JsonInclude lets System.Text.Json use the ones whose init is private.
 * Equality is custom. Equals compares a chosen set of members and tolerates a paragraph wrapper
 * around Description. It skips RegularPrice for variable products and walks the attribute,
 * category, image and metadata lists in order through ListEqual. GetHashCode follows the same
 * choices so equal products hash alike, and PrintMembers supplies the record's text form after the
 * base entity's members.
 */
namespace ALVERO.CalvoVo.Model;

using ALVERO.CalvoVo.Model.Mappings;
using ALVERO.CalvoVo.Model.Remote;

public record WooProduct : BaseWooEntity, IRemoteArticolo, IEquatable<WooProduct>
{
    private readonly string sku;

    /// <summary>
    /// Attributes, categories and images start as empty lists only when the two-argument
    /// constructor runs. After the parameterless constructor they stay null unless JSON or an
    /// initializer supplies them.
    /// </summary>
    private readonly System.Collections.Generic.List<WooProductAttribute> attributes;
    private readonly WooProductCatalogVisibility? catalogVisibility;
    private readonly System.Collections.Generic.IList<WooRemoteCategory> categories;
    private readonly System.Nullable<System.DateTime> dateCreatedGmt;
    private readonly System.Nullable<System.DateTime> dateModifiedGmt;
    private readonly WooHtmlString? description;
    private readonly string externalUrl;
    private readonly bool? featured;
    private readonly System.Collections.Generic.IList<WooImage> images;
    private readonly System.Nullable<bool> manageStock;
    private readonly System.Collections.Generic.IList<WooMetaData> metaData;
    private readonly System.Uri? permalink;
    private readonly WooNumeric? regularPrice;
    private readonly int? shippingClassId;
    private readonly WooHtmlString? shortDescription;
    private readonly string slug;
    private readonly WooProductStatus? status;
    private readonly int? stockQuantity;
    private readonly string taxClass;
    private readonly WooTaxStatus? taxStatus;
    private readonly WooProductType? type;
    private readonly System.Collections.Generic.IList<int> variations;
    private readonly WooNumeric weight;
    protected override Type EqualityContract
    {
        get => typeof(WooProduct);
    }

    /// <summary>
    /// Leaves every field at its default, so all list properties are null, and callers must still
    /// set the required Sku and Name in an object initializer.
    /// </summary>
    public WooProduct() { }

    /// <summary>
    /// SetsRequiredMembers lets callers use this constructor without an initializer for Sku and
    /// Name. It also gives the three main lists fresh empty instances, so they can be filled
    /// without null checks.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
    public WooProduct(string? Sku, WooHtmlString Name)
    {
        this.sku = Sku;
        this.name = Name;
        (this.attributes, this.categories, this.images) = ([], [], []);
    }

    /// <summary>
    /// Required together with Name whenever the parameterless constructor is used. A null Sku is
    /// allowed and compared like any other value in Equals and the hash.
    /// </summary>
    [System.Text.Json.Serialization.JsonInclude]
    public required string? Sku
    {
        get => this.sku;
        init => this.sku = value;
    }

    [System.Text.Json.Serialization.JsonInclude]
    public required WooHtmlString Name
    {
        get => this.name;
        init => this.name = value;
    }
    private readonly WooHtmlString name;

    [System.Text.Json.Serialization.JsonInclude]
    public System.Collections.Generic.List<WooProductAttribute>? Attributes
    {
        get => this.attributes;
        init => this.attributes = value;
    }

    [System.Text.Json.Serialization.JsonInclude]
    public WooProductCatalogVisibility? CatalogVisibility
    {
        get => this.catalogVisibility;
        init => this.catalogVisibility = value;
    }

    [System.Text.Json.Serialization.JsonInclude]
    public System.Collections.Generic.IList<WooRemoteCategory>? Categories
    {
        get => this.categories;
        init => this.categories = value;
    }

    /// <summary>
    /// With a private init, only the JSON reader (through JsonInclude) or code inside this type can
    /// set the dates. Equals and GetHashCode ignore them, so a changed timestamp alone never makes
    /// two products differ.
    /// </summary>
    [System.Text.Json.Serialization.JsonInclude]
    public System.DateTime? DateCreatedGmt
    {
        get => this.dateCreatedGmt;
        private init => this.dateCreatedGmt = value;
    }

    [System.Text.Json.Serialization.JsonInclude]
    public System.DateTime? DateModifiedGmt
    {
        get => this.dateModifiedGmt;
        private init => this.dateModifiedGmt = value;
    }

    [System.Text.Json.Serialization.JsonInclude]
    public WooHtmlString? Description
    {
        get => this.description;
        init => this.description = value;
    }

    [System.Text.Json.Serialization.JsonInclude]
    public string? ExternalUrl
    {
        get => this.externalUrl;
        init => this.externalUrl = value;
    }

    [System.Text.Json.Serialization.JsonInclude]
    public bool? Featured
    {
        get => this.featured;
        init => this.featured = value;
    }

    [System.Text.Json.Serialization.JsonInclude]
    public System.Collections.Generic.IList<WooImage>? Images
    {
        get => this.images;
        init => this.images = value;
    }

    [System.Text.Json.Serialization.JsonInclude]
    public bool? ManageStock
    {
        get => this.manageStock;
        init => this.manageStock = value;
    }

    [System.Text.Json.Serialization.JsonInclude]
    public System.Collections.Generic.IList<WooMetaData>? MetaData
    {
        get => this.metaData;
        init => this.metaData = value;
    }

    /// <summary>
    /// Set only from JSON or within the type, like the dates, but unlike them it takes part in
    /// Equals and the hash.
    /// </summary>
    [System.Text.Json.Serialization.JsonInclude]
    public Uri? Permalink
    {
        get => this.permalink;
        private init => this.permalink = value;
    }

    [System.Text.Json.Serialization.JsonInclude]
    public WooNumeric? RegularPrice
    {
        get => this.regularPrice;
        init => this.regularPrice = value;
    }

    [System.Text.Json.Serialization.JsonInclude]
    public int? ShippingClassId
    {
        get => this.shippingClassId;
        init => this.shippingClassId = value;
    }

    [System.Text.Json.Serialization.JsonInclude]
    public WooHtmlString? ShortDescription
    {
        get => this.shortDescription;
        init => this.shortDescription = value;
    }

    [System.Text.Json.Serialization.JsonInclude]
    public string? Slug
    {
        get => this.slug;
        init => this.slug = value;
    }

    [System.Text.Json.Serialization.JsonInclude]
    public WooProductStatus? Status
    {
        get => this.status;
        init => this.status = value;
    }

    [System.Text.Json.Serialization.JsonInclude]
    public int? StockQuantity
    {
        get => this.stockQuantity;
        init => this.stockQuantity = value;
    }

    [System.Text.Json.Serialization.JsonInclude]
    public string? TaxClass
    {
        get => this.taxClass;
        init => this.taxClass = value;
    }

    [System.Text.Json.Serialization.JsonInclude]
    public WooTaxStatus? TaxStatus
    {
        get => this.taxStatus;
        init => this.taxStatus = value;
    }

    [System.Text.Json.Serialization.JsonInclude]
    public WooProductType? Type
    {
        get => this.type;
        init => this.type = value;
    }

    /// <summary>
    /// Neither compared nor hashed, so two products that differ only in their variation ids are
    /// equal.
    /// </summary>
    [System.Text.Json.Serialization.JsonInclude]
    public System.Collections.Generic.IList<int>? Variations
    {
        get => this.variations;
        init => this.variations = value;
    }

    [System.Text.Json.Serialization.JsonInclude]
    public WooNumeric Weight
    {
        get => this.weight;
        init => this.weight = value;
    }

    /// <summary>
    /// Not compared by Equals, like the dates.
    /// </summary>
    [System.Text.Json.Serialization.JsonInclude]
    public System.Collections.Generic.IList<WooTag>? Tags { get; init; }

    /// <summary>
    /// CrossSellIds and RelatedIds, like Tags and Variations, are left out of Equals, GetHashCode
    /// and PrintMembers.
    /// </summary>
    [System.Text.Json.Serialization.JsonInclude]
    public System.Collections.Generic.IList<int>? CrossSellIds { get; init; }

    [System.Text.Json.Serialization.JsonInclude]
    public System.Collections.Generic.IList<int>? RelatedIds { get; init; }


    /// <summary>
    /// Replaces the record's generated member-by-member equality, and the record == operator goes
    /// through it too. Only the members named below count. Two null lists match, but a null list
    /// never matches an empty one (see ListEqual).
    /// </summary>
    public virtual bool Equals(WooProduct? other)
    {
        if (other is null)
        {
            return false;
        }

        // Description is compared as rendered HTML, and either side may be the other wrapped in
        // one paragraph: "Soft cotton" matches "<p>Soft cotton</p>\n". A null side interpolates as
        // empty, so it also matches exactly "<p></p>\n".
        string? oHtml = this.Description?.ToHtml();
        string? uHtml = other.Description?.ToHtml();

        // Type must already match, so checking Variable on this side alone means both products are
        // variable and their prices go uncompared. The list checks are order-sensitive and use
        // each element's own Equals: attributes [Colore, Variante] differ from [Variante, Colore].
        if (this.Id == other.Id &&
            this.CatalogVisibility == other.CatalogVisibility &&
            (oHtml == uHtml || oHtml == $"<p>{uHtml}</p>\n" || $"<p>{oHtml}</p>\n" == uHtml) &&
            this.ExternalUrl == other.ExternalUrl &&
            this.Featured == other.Featured &&
            this.ManageStock == other.ManageStock &&
            this.Name == other.Name &&
            this.Permalink == other.Permalink &&
            this.ShippingClassId == other.ShippingClassId &&
            this.ShortDescription == other.ShortDescription &&
            this.Sku == other.Sku &&
            this.Slug == other.Slug &&
            this.Status == other.Status &&
            this.StockQuantity == other.StockQuantity &&
            this.TaxClass == other.TaxClass &&
            this.TaxStatus == other.TaxStatus &&
            this.Type == other.Type &&
            this.Weight == other.Weight &&
            (this.RegularPrice == other.RegularPrice || this.Type == WooProductType.Variable) &&
            ListEqual(this.Attributes, other.Attributes) &&
            ListEqual(this.Categories, other.Categories) &&
            ListEqual(this.Images, other.Images) &&
            ListEqual(this.MetaData, other.MetaData))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Hashes only what Equals compares strictly: lists contribute their counts, RegularPrice is
    /// skipped for variable products, and Description and the dates are left out, so products
    /// equal under Equals hash the same.
    /// </summary>
    public override int GetHashCode()
    {
        // Counts can stand in for whole lists because sequences equal under ListEqual always have
        // the same length, while null lists add a null count. Different lists of the same size
        // only collide.
        var hash = new HashCode();
        hash.Add(this.Attributes?.Count);
        hash.Add(this.CatalogVisibility);
        hash.Add(this.Categories?.Count);
        hash.Add(this.Images?.Count);
        hash.Add(this.ExternalUrl);
        hash.Add(this.Featured);
        hash.Add(this.Id);
        hash.Add(this.ManageStock);
        hash.Add(this.MetaData?.Count);
        hash.Add(this.Name);
        hash.Add(this.Permalink);
        hash.Add(this.Type == WooProductType.Variable ? null : this.RegularPrice);
        hash.Add(this.ShippingClassId);
        hash.Add(this.ShortDescription);
        hash.Add(this.Sku);
        hash.Add(this.Slug);
        hash.Add(this.Status);
        hash.Add(this.StockQuantity);
        hash.Add(this.TaxClass);
        hash.Add(this.TaxStatus);
        hash.Add(this.Type);
        hash.Add(this.Weight);

        return hash.ToHashCode();
    }

    public override string ToString() => base.ToString();

    /// <summary>
    /// Appends this type's members after the base record's, adding the comma only when the base
    /// reported printing something. Attributes, a List, prints as its type name rather than its
    /// elements.
    /// </summary>
    protected override bool PrintMembers(System.Text.StringBuilder builder)
    {
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }

        builder.Append("Sku = ");
        builder.Append((object?)this.Sku);
        builder.Append(", Name = ");
        builder.Append(this.Name.ToString());
        builder.Append(", Attributes = ");
        builder.Append((object?)this.Attributes);
        builder.Append(", CatalogVisibility = ");
        builder.Append(this.CatalogVisibility.ToString());
        builder.Append(", Categories = ");
        builder.Append((object?)this.Categories);
        builder.Append(", DateCreatedGmt = ");
        builder.Append(this.DateCreatedGmt.ToString());
        builder.Append(", DateModifiedGmt = ");
        builder.Append(this.DateModifiedGmt.ToString());
        builder.Append(", Description = ");
        builder.Append(this.Description.ToString());
        builder.Append(", ExternalUrl = ");
        builder.Append((object?)this.ExternalUrl);
        builder.Append(", Featured = ");
        builder.Append(this.Featured.ToString());
        builder.Append(", Images = ");
        builder.Append((object?)this.Images);
        builder.Append(", ManageStock = ");
        builder.Append(this.ManageStock.ToString());
        builder.Append(", MetaData = ");
        builder.Append((object?)this.MetaData);
        builder.Append(", Permalink = ");
        builder.Append((object?)this.Permalink);
        builder.Append(", RegularPrice = ");
        builder.Append(this.RegularPrice.ToString());
        builder.Append(", ShippingClassId = ");
        builder.Append(this.ShippingClassId.ToString());
        builder.Append(", ShortDescription = ");
        builder.Append(this.ShortDescription.ToString());
        builder.Append(", Slug = ");
        builder.Append((object?)this.Slug);
        builder.Append(", Status = ");
        builder.Append(this.Status.ToString());
        builder.Append(", StockQuantity = ");
        builder.Append(this.StockQuantity.ToString());
        builder.Append(", TaxClass = ");
        builder.Append((object?)this.TaxClass);
        builder.Append(", TaxStatus = ");
        builder.Append(this.TaxStatus.ToString());
        builder.Append(", Type = ");
        builder.Append(this.Type.ToString());
        builder.Append(", Variations = ");
        builder.Append((object?)this.Variations);
        builder.Append(", Weight = ");
        builder.Append(this.Weight.ToString());
        return true;
    }

    /// <summary>
    /// Mirrors the two-argument constructor: var (sku, name) = product yields the Sku and Name that
    /// constructor takes.
    /// </summary>
    public void Deconstruct(out string? Sku, out WooHtmlString Name)
    {
        Sku = this.Sku;
        Name = this.Name;
    }

    /// <summary>
    /// Null matches only null, and null against a non-null list is false, even an empty one.
    /// Otherwise both sequences need the same length and pairwise equal elements, in order, under
    /// T's default equality, so [1, 2] and [2, 1] are unequal.
    /// </summary>
    internal static bool ListEqual<T>(System.Collections.Generic.IEnumerable<T>? enumerable, System.Collections.Generic.IEnumerable<T>? comparand)
    {
        if (enumerable is null)
        {
            return comparand is null;
        }
        else
        {
            return comparand is not null ? enumerable.SequenceEqual(comparand) : false;
        }
    }
}
