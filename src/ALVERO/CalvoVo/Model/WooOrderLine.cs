/*
 * An immutable order line item, read and written with System.Text.Json, where each property has an
 * init accessor over a private readonly field and is marked with [JsonInclude]. The constructor
 * sets only Id. Every other value comes from an object initializer or the deserializer, so any
 * value that is never set keeps its default, such as null for strings and lists or zero for ints.
 */
namespace ALVERO.CalvoVo.Model;

using System.Collections.Generic;
using System.Text.Json.Serialization;

public sealed record WooOrderLine
{
    private readonly int id;
    private readonly WooImage image;
    private readonly string name;
    private readonly string parentName;
    private readonly WooNumeric price;
    private readonly int productId;
    private readonly int quantity;
    private readonly string sku;
    private readonly WooNumeric subtotal;
    private readonly WooNumeric subtotalTax;
    private readonly string taxClass;
    private readonly WooNumeric total;
    private readonly WooNumeric totalTax;
    private readonly int variationId;
    /// <summary>
    /// Record equality compares these list fields with their own Equals, which for a List&lt;T&gt;
    /// or an array means by reference, so two lines with equal contents can still compare unequal.
    /// </summary>
    private readonly IList<WooMetaData> metaData;
    private readonly IList<WooOrderTax> taxes;

    /// <summary>
    /// System.Text.Json uses this sole public constructor and binds the Id parameter to the Id
    /// property by name. It then sets the other properties through their init accessors.
    /// </summary>
    public WooOrderLine(int Id)
    {
        id = Id;
    }

    [JsonInclude]
    public int Id
    {
        get => id;
        init => id = value;
    }

    [JsonInclude]
    public WooImage Image
    {
        get => image;
        init => image = value;
    }

    [JsonInclude]
    public string Name
    {
        get => name;
        init => name = value;
    }

    [JsonInclude]
    public string ParentName
    {
        get => parentName;
        init => parentName = value;
    }

    [JsonInclude]
    public WooNumeric Price
    {
        get => price;
        init => price = value;
    }

    [JsonInclude]
    public int ProductId
    {
        get => productId;
        init => productId = value;
    }

    [JsonInclude]
    public int Quantity
    {
        get => quantity;
        init => quantity = value;
    }

    [JsonInclude]
    public string Sku
    {
        get => sku;
        init => sku = value;
    }

    [JsonInclude]
    public WooNumeric Subtotal
    {
        get => subtotal;
        init => subtotal = value;
    }

    [JsonInclude]
    public WooNumeric SubtotalTax
    {
        get => subtotalTax;
        init => subtotalTax = value;
    }

    [JsonInclude]
    public string TaxClass
    {
        get => taxClass;
        init => taxClass = value;
    }

    [JsonInclude]
    public WooNumeric Total
    {
        get => total;
        init => total = value;
    }

    [JsonInclude]
    public WooNumeric TotalTax
    {
        get => totalTax;
        init => totalTax = value;
    }

    [JsonInclude]
    public int VariationId
    {
        get => variationId;
        init => variationId = value;
    }

    [JsonInclude]
    public IList<WooMetaData> MetaData
    {
        get => metaData;
        init => metaData = value;
    }

    [JsonInclude]
    public IList<WooOrderTax> Taxes
    {
        get => taxes;
        init => taxes = value;
    }

    /// <summary>
    /// Lets positional patterns such as line is WooOrderLine(5) match on Id alone.
    /// </summary>
    public void Deconstruct(out int Id)
    {
        Id = this.Id;
    }
}
