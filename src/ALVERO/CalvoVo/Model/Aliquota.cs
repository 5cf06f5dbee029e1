using ALVERO.CalvoVo.Model.Remote;
using System;

namespace ALVERO.CalvoVo.Model;

/// <summary>
/// Aliquota (IVA) dell'Evo, da associare ad un articolo e preservata nelle pubblicazioni su shop web.
/// </summary>
/// <param name="Id">L'identificativo nell'Evo.</param>
/// <param name="Nome">Il nome dell'aliquota nell'Evo.</param>
/// <param name="Valore">Il ricarico dell'aliquota, in percentuale.</param>
public sealed record class Aliquota(
    int Id,
    string Nome,
    decimal Valore)
    : BaseEntity(Id), IAliquota
{
    /// <summary>
    /// Only Id decides equality; Nome, Valore and Mapping are ignored.
    /// </summary>
    protected override Type EqualityContract
        => typeof(Aliquota);

    /// <summary>
    /// Il nome dell'aliquota nell'Evo.
    /// </summary>
    public string Nome { get; init; } = Nome;

    /// <summary>
    /// Il valore dell'aliquota nell'Evo.
    /// </summary>
    public decimal Valore { get; init; } = Valore;

    /// <summary>
    /// Il riferimento all'aliquota nel sito WEB pubblicato remoto, oltre il limite della pubblicazione corrente.
    /// </summary>
    public IMappedRemoteAliquota? Mapping { get; set; }

    /// <summary>
    /// Shows Nome and Data, but not Valore.
    /// </summary>
    public override string ToString() =>
        GetStringWithData($"[{ToCompactString()}] {Nome}");

    /// <summary>
    /// Two Aliquote with the same Id and different Valore are equal and collide as keys.
    /// </summary>
    public bool Equals(Aliquota? other) => base.Equals(other);

    /// <summary>
    /// Hash is the Id, so it stays consistent with Equals.
    /// </summary>
    public override int GetHashCode() => base.GetHashCode();
}
