using System.Text.Json.Serialization;
using ALVERO.CalvoVo.Model.Remote;

namespace ALVERO.CalvoVo.Model.Mappings;

/// <summary>
/// Represents an WooCommerce product.
/// </summary>
/// <param name="Id">The remote ID number of the article.</param>
public record WooRemoteProduct(int Id) : BaseWooRemoteEntity(Id), IRemoteArticolo
{
    /// <summary>
    /// Variants are set after construction and excluded from JSON, so they never round-trip through
    /// serialization.
    /// </summary>
    private IReadOnlyCollection<IMappedRemoteVarianteArticolo>? _variants;

    public override string ToString() => base.ToString();

    /// <summary>
    /// The variation of the product (e.g. ordered in an order line), or null for the product itself.
    /// </summary>
    [JsonIgnore]
    public int? VariationId { get; init; }

    [JsonIgnore]
    public IReadOnlyCollection<IMappedRemoteVarianteArticolo>? Varianti
    {
        get => _variants;
        set => _variants = value;
    }

    /// <inheritdoc />
    protected override bool PrintMembers(System.Text.StringBuilder builder)
    {
        // Adds a separator only when earlier members were printed, keeping the list
        // comma-separated.
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }

        // Prints the collection object itself, not its items.
        builder.Append(nameof(Varianti)).Append(" = ").Append(Varianti);

        return true;
    }
}
