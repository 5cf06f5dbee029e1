using System.Text;
using ALVERO.CalvoVo.Model.Primitives;
using ALVERO.CalvoVo.Model.Remote;
using PelteVia.Reusability.Specialized;

namespace ALVERO.CalvoVo.Model;

/// <summary>
///     Gestisce i dati sulle sottocategorie di una categoria base di Evo.
/// </summary>
public sealed record Categoria(int Id) : BaseLocalizedEntity(Id), ICategoria
{
    public IMappedRemoteCategoria? Mapping { get; set; }

    private readonly Localized<string> _descrizione = new();
    public new Localized<string> Descrizione
    {
        get => _descrizione;
        init => _descrizione = value;
    }

    private readonly EvoImageFile? _immagine;
    public EvoImageFile? Immagine
    {
        get => _immagine;
        init => _immagine = value;
    }
    
    /// <summary>
    /// The parent is linked after construction, so the hierarchy can be wired once all categories
    /// exist. The chain must not loop back on itself, or the walks in ToString and
    /// JoinNomeCategoria never end.
    /// </summary>
    private Categoria? _parent;
    /// <summary>
    ///     Categoria parent, se la categoria è una categoria di sottolivello.<br />
    ///     Le relazioni parentali, sul piano gerarchico, <strong>devono</strong> essere univoche (una categoria non può avere più parent).
    /// </summary>
    public Categoria? Parent
    {
        get => _parent;
        internal set => _parent = value;
    }
    
    ICategoria? ICategoria.Parent => Parent;
    ILocalized<string> ICategoria.Descrizione => Descrizione;

    /// <summary>
    ///     Restituisce la categoria con il <see cref="Categoria.Nome"/> concatenato con i nomi delle categorie parentali.<br />
    /// </summary>
    /// <remarks>
    ///     Per modificare la lingua/modalità di concatenazione, fare riferimento alla statica <see cref="IBaseArticolo.Join"/>.
    /// </remarks>
    /// <param name="includeMetadata">Se <c>false</c>, non viene inclusa la lettura qualificata <see cref="BaseLocalizedEntity.ToCompactString"/> e nessuna riga di testo di <see cref="BaseLocalizedEntity.GetStringWithData(string)"/>.</param>
    /// <inheritdoc cref="IBaseEntity.ToString()" />
    public string ToString(bool includeMetadata)
    {
        // A root category skips the pooled writer and returns its own name directly.
        var cursor   = Parent;
        if ( cursor == null )
            return includeMetadata
                ? GetStringWithData($"[{ToCompactString()}] {Nome}")
                : Nome.ToString();
        
        using var writer = ReusableStringWriter.Rent();
        // Each ancestor is inserted at the front, so the root ends up first. Abbigliamento > Uomo
        // > Maglie gives "Abbigliamento / Uomo / Maglie".
        while (cursor != null) {
            writer.StringBuilder.Insert(0, $"{cursor.Nome} / ");
            cursor = cursor.Parent;
        }

        writer.Write(Nome.ToString());

        if (includeMetadata) {
            // Inserted only after the path is complete, so the label precedes the root name rather
            // than ending up between ancestors.
            writer.StringBuilder.Insert(0, "[" + ToCompactString() + "] ");
            writer.Write(GetStringWithData(string.Empty));
        }

        // The text is taken before the using scope returns the writer to the pool.
        return writer.ToString();
    }
    
    /// <inheritdoc />
    public override string ToString() => ToString(includeMetadata: true);

    /// <inheritdoc />
    public override int GetHashCode() => base.GetHashCode();

    /// <inheritdoc />
    public bool Equals(Categoria? other) => base.Equals(other);
}
