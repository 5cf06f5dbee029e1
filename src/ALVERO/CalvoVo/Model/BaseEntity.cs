using System;

namespace ALVERO.CalvoVo.Model;

/// <summary>
/// Rappresentazione di base di un'entità, identificata da un numero intero.
/// </summary>
/// <remarks>
/// La classe può essere estesa con nuove proprietà specifiche per gli shop a cui appartiene.
/// </remarks>
public abstract record class BaseEntity : IBaseEntity
{
    /// <summary>
    /// Inizializza un oggetto in base all'identificativo specificato.
    /// </summary>
    /// <param name="Id">L'identificativo dell'oggetto</param>
    protected BaseEntity(int Id) => this.Id = Id;

    /// <summary>
    /// Equality and hashing use only Id; Data and SnapshottedAt never affect them.
    /// </summary>
    protected virtual Type EqualityContract
        => typeof(BaseEntity);

    /// <summary>
    /// Id univoco dell'oggetto.
    /// </summary>
    public int Id { get; init; }

    /// <summary>
    /// Quando è stato precedentemente recuperata l'entità dallo shop.
    /// </summary>
    public DateTimeOffset SnapshottedAt { get; internal set; }

    /// <summary>
    /// I dati dell'entità recuperati in precedenza.
    /// </summary>
    public object? Data { get; set; }

    /// <summary>
    /// Rappresentazione compatta dell'entità, semplificata.
    /// </summary>
    public virtual string ToCompactString() => $"{this.GetType().Name} #{this.Id}";
    
    protected string GetStringWithData(string str)
    {
        // With Data set, it is appended in parentheses, for example "[Aliquota #3] IVA22 (x)".
        if (Data is null) return str;
        return $"{str} ({Data})";
    }

    /// <summary>
    /// Due entità sono uguali se hanno lo stesso identificativo.
    /// </summary>
    public virtual bool Equals(BaseEntity? other) => Id == other?.Id;

    /// <summary>
    /// The hash is the Id, which matches Id-only equality. Id is init-only, so the hash does not
    /// change for a given instance.
    /// </summary>
    public override int GetHashCode() => Id;

    /// <summary>
    /// Deconstructs only Id.
    /// </summary>
    public void Deconstruct(out int Id)
    {
        Id = this.Id;
    }
}
