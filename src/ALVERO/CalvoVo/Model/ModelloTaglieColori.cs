using ALVERO.CalvoVo.Data.Evo.Model;

namespace ALVERO.CalvoVo.Model;

/// <summary>
/// Come sono divise le varianti di un articolo: per taglia (con il colore accanto), per colore (con
/// la taglia accanto), o per niente.
/// </summary>
public enum ModelloTaglieColori
{
    Nessuno,
    TagliaColore,
    ColoreTaglia
}

/// <summary>
/// The variant model of an article, and the database whose catalogue it refers to when that is not
/// the one it was loaded from.
/// </summary>
public readonly record struct ModelloTaglieColoriOptions(ModelloTaglieColori Modello, Guid? ReferencingDatabaseGuid);

public static class ModelloTaglieColoriExtensions
{
    /// <summary>
    /// The model comes from the variants: sizes make it by size, colours alone by colour. ALVERO
    /// loads every article from the catalogue's own ERP database, so none refers to another one.
    /// </summary>
    public static ModelloTaglieColoriOptions GetModelloTaglieColoriOptions(this IArticolo articolo, EvoShopParameters catalog)
        => new(articolo.Varianti.Any(v => v.NomeVariante is { Length: > 0 }) ? ModelloTaglieColori.TagliaColore
               : articolo.Varianti.Any(v => v.Colore is { Length: > 0 }) ? ModelloTaglieColori.ColoreTaglia
               : ModelloTaglieColori.Nessuno,
               ReferencingDatabaseGuid: null);

    public static ModelloTaglieColori GetModelloTaglieColori(this IArticolo articolo, EvoShopParameters catalog)
        => articolo.GetModelloTaglieColoriOptions(catalog).Modello;
}
