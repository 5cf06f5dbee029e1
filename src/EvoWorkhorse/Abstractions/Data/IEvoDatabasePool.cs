using EvoWorkhorse.Abstractions.Data.Abstractions;

namespace EvoWorkhorse.Abstractions.Data;

/// <summary>
/// Hands out a database pool per fiscal year, either the latest, the one selected in the session,
/// or any by id.
/// </summary>
public interface IEvoDatabasePool {
	/// <summary>
	/// Gets the database pool corresponding to the latest 'annata' working.
	/// </summary>
	IDatabasePool Latest { get; }

	/// <summary>
	/// Gets the database pool for the selected annata in the current session.
	/// </summary>
	IDatabasePool Selected { get; }

	/// <summary>
	/// Gets the database pool for the specified annata working.
	/// </summary>
	IDatabasePool GetAnnata(ushort idAnno);
}
