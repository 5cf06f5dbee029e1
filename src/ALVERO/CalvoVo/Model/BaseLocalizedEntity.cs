using ALVERO.CalvoVo.Model.Primitives;
using System;

namespace ALVERO.CalvoVo.Model;

/// <summary>
/// Rappresentazione di base di un'entità, identificata da un numero intero.
/// </summary>
/// <remarks>
/// La classe può essere estesa con nuove proprietà specifiche per gli shop a cui appartiene.
/// </remarks>
public abstract record class BaseLocalizedEntity : BaseEntity, IBaseLocalizedEntity
{
    /// <summary>
    /// Inizializza un oggetto in base all'identificativo specificato.
    /// </summary>
    /// <param name="Id">L'identificativo dell'oggetto</param>
    protected BaseLocalizedEntity(int Id) : base(Id) { }

    protected override Type EqualityContract
        => typeof(BaseLocalizedEntity);

    /// <summary>
    /// Nome dell'oggetto.
    /// </summary>
    /// <remarks>
    /// Archivio dei nomi localizzati, indice = codice ISO (es. en-US).
    /// </remarks>
    public Localized<string> Nome { get; init; } = new();

    /// <summary>
    /// The interface sees the same instance as the concrete Nome property.
    /// </summary>
    ILocalized<string> IBaseLocalizedEntity.Nome => this.Nome;

    /// <summary>
    /// Restituisce la stringa che rappresenta l'entità corrente.
    /// </summary>
    /// <returns>
    /// Una stringa che rappresenta l'entità corrente.
    /// </returns>
    public override string ToString() => GetStringWithData($"[{ToCompactString()}] {Nome}");

    /// <summary>
    /// Nome is ignored: two entities with the same Id are equal whatever their names.
    /// </summary>
    public virtual bool Equals(BaseLocalizedEntity? other) => base.Equals(other);

    /// <summary>
    /// Kept identical to the base hash so that it stays consistent with Id-only equality.
    /// </summary>
    public override int GetHashCode() => base.GetHashCode();

    /// <summary>
    /// Hides the base Deconstruct with the same single-Id result.
    /// </summary>
    public new void Deconstruct(out int Id)
    {
        Id = this.Id;
    }
}
