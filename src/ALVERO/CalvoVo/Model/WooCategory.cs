/*
 * Defines a category as a record serialized with System.Text.Json, where the positional Name
 * argument seeds an init-only property and other fields come from initializers or deserialization.
 */
using System.Text.Json.Serialization;
using ALVERO.CalvoVo.Model.Remote;

namespace ALVERO.CalvoVo.Model;

public record WooCategory(string Name) : BaseWooEntity, IRemoteCategoria
{
    [JsonInclude]
    public string Name { get; init; } = Name;
    [JsonInclude]
    public string Description { get; init; }
    [JsonInclude]
    public int? Parent { get; init; }
    [JsonInclude]
    public WooImage Image { get; init; }
    [JsonInclude]
    public string Slug { get; init; }

    /// <summary>
    /// Replaces the record's generated member listing with the base type's ToString.
    /// </summary>
    public override string ToString()
    {
        return base.ToString();
    }
}
