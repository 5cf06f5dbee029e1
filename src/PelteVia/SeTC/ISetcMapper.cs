using PelteVia.SeTC.Options;

namespace PelteVia.SeTC;

/// <summary>
/// Represents a mapper that is responsible for mapping targeted conventions to <see cref="SetcMapping"/>s
/// </summary>
public interface ISetcMapper
{
    /// <summary>
    /// Registers this mapper's conventions into the given pipe options.
    /// </summary>
    void Map(SetcPipeOptions options);
}
