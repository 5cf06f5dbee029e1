namespace ALVERO.CalvoVo.Model.Remote;

public interface IRemoteAliquota : IRemoteEntity
{
	#region Properties

	/// <summary>
	/// The shop's tax class of the rate; null when the shop gives none.
	/// </summary>
	string? Class { get; }

	#endregion
}
