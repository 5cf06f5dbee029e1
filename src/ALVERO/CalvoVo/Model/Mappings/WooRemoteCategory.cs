using ALVERO.CalvoVo.Model.Remote;

namespace ALVERO.CalvoVo.Model.Mappings;

/// <summary>
/// Represents a category within WooCommerce's systems.
/// </summary>
/// <param name="Id">The remote ID of the category.</param>
public record WooRemoteCategory(int Id) : BaseWooRemoteEntity(Id), IRemoteCategoria
{
    /// <summary>
    /// Redeclared so the record keeps the base printing instead of generating its own.
    /// </summary>
    public override string ToString() => base.ToString();

    protected override bool PrintMembers(System.Text.StringBuilder builder)
        => base.PrintMembers(builder);

    /// <inheritdoc />
    public override bool Equals(WooRemoteCategory? other) => Id == other?.Id;

    /// <inheritdoc />
    public override int GetHashCode() => Id;
}
