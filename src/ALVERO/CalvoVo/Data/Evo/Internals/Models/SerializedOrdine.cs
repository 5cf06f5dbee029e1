using ALVERO.CalvoVo.Model.Ordini;

namespace ALVERO.CalvoVo.Data.Evo.Internals.Models;

/// <summary>
/// This record allows to pass resolved <see cref="IOrdine">IOrdine</see> values with already selected values as current cache would allow it
/// </summary>
/// <param name="ShopId"><see cref="IStore">IStore</see>'s Id</param>
/// <param name="Ordine">Serialized <see cref="IOrdine">IOrdine</see></param>
internal readonly record struct SerializedOrdine(int ShopId, IOrdine Ordine) {
	public int? EvoValuta { get; init; }
	public int? EvoCcc { get; init; }
	public int? EvoPagam { get; init; }
	public int? EvoDestinaz { get; init; }
	public int? EvoSpediz { get; init; }

	/// <summary>
	/// Uses the remote id as text when it is present, otherwise the order reference; an init setter
	/// may replace it.
	/// </summary>
	public string Rid { get; init; } = Ordine.RemoteId?.ToString() ?? Ordine.Reference;
}
