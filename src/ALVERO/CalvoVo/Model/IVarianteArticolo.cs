namespace ALVERO.CalvoVo.Model;

/// <summary>
///     Definisce una variante agiuntiva di un articolo principale di Evo.
/// </summary>
public interface IVarianteArticolo : IBaseArticolo
{
    /// <summary>
    /// Articolo returns itself here when it has no parent, so a base article is its own parent and
    /// this is never null.
    /// </summary>
    IArticolo ArticoloPadre { get; }
    
    /// <summary>
    ///     Nome della variante dell'articolo.
    /// </summary>
    string? NomeVariante { get; }
    
    /// <summary>
    ///     Colore dell'articolo.
    /// </summary>
    string? Colore { get; }

    /// <summary>
    ///     Ottiene nome dell'articolo unito al tipo di variante cui esso appartiene.
    /// </summary>
    /// <returns>
    ///     Una tipizzazione univoca dell'articolo selezionato rispetto agli altri all'interno dello stesso gruppo di varianti.
    /// </returns>
    string? GetNomeVarianteTipizzato() {
        var tipo = TipoVariante;
        var nome = NomeVariante;
        
        // "Taglia: M" when both parts are present. If either is null or empty, only the name is
        // returned, and it may itself be null.
        return (tipo?.Length > 0 && nome?.Length > 0) ? $"{tipo}: {nome}" : nome;
    }
}
