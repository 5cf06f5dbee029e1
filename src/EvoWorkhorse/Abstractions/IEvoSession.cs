using PelteVia.IO;

namespace EvoWorkhorse.Abstractions;

/// <summary>
/// Represents the state of an Evo session, including paths and configuration settings.
/// </summary>
public interface IEvoSession {
	/// <inheritdoc cref="global::PelteVia.EvoApp.EvoRoot"/>
	PathString EvoRoot { get; }
	/// <inheritdoc cref="global::PelteVia.EvoApp.Az"/>
	byte EvoAz { get; }
	/// <inheritdoc cref="global::PelteVia.EvoApp.IdAnno"/>
	byte EvoAnno { get; }
	/// <inheritdoc cref="global::PelteVia.EvoApp.SrvAddress"/>
	string EvoSrvAddress { get; }
	/// <inheritdoc cref="global::PelteVia.EvoApp.Piva"/>
	string EvoPiva { get; }
	/// <inheritdoc cref="global::PelteVia.EvoApp.License"/>
	string EvoLicense { get; }

	/// <summary>
	/// Path or name of the Firebird client library used to reach the database server.
	/// </summary>
	string FbLib { get; }
	string FbSrvAddress { get; }
	string FbSrvUser { get; }
	/// <summary>
	/// Login used for database connections; the system password is kept apart from the ordinary
	/// user password.
	/// </summary>
	string FbSrvPassword { get; }
	string FbSrvSysPassword { get; }

	/// <summary>
	/// Marks a development machine so callers can vary behaviour for it.
	/// </summary>
	bool IsDevMachine { get; }
}
