using System;
using System.Diagnostics;

using PelteVia.SeTC.IPC;
using PelteVia.SeTC.Options;

namespace PelteVia.SeTC.IPC.Options
{
	/// <summary>
	/// <see cref="ISetcPipeOptions">Opzioni del canale SeTC/IPC</see> con
	/// apertura di un processo figlio come meccanismo di generazione del
	/// canale SeTC/IPC.
	/// </summary>
	public interface IParentProcessSetcPipeOptions : ISetcPipeOptions
	{
		/// <summary>
		/// Timeout atteso durante la chiusura della pipeline prima di
		/// terminare il processo figlio aperto
		/// (<see cref="OpenProcess"/>).
		/// </summary>
		TimeSpan ProcessKillTimeout { get; }
		


		/// <summary>
		/// Apertura del processo figlio.
		/// </summary>
		Process OpenProcess();
	}
}
