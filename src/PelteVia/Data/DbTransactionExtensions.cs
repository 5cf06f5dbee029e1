/*
 * Builds scope options from a transaction, taking the connection from the argument or from the
 * transaction, and turns an ownership level into two flags; the short overloads default to no
 * ownership.
 */
using System;
using System.ComponentModel;
using System.Data.Common;

namespace PelteVia.Data;

[EditorBrowsable(EditorBrowsableState.Never)]
public static class DbTransactionExtensions
{
	/// <summary>
	/// Creates the options of a command scope for the <paramref name="transaction"/>, using <paramref name="connection"/> or, when missing, the transaction's own connection.
	/// </summary>
	/// <exception cref="ArgumentNullException"></exception>
	public static DbCommandScopeOptions BeginScope(this DbTransaction transaction, DbConnection? connection, DbTransactionScopeOwnership ownership)
	{
		// A supplied connection wins; this throws only if the transaction's connection is also
		// null.
		connection ??= transaction.Connection ?? throw new ArgumentNullException(nameof(connection));

		// Relies on enum order: OwnTransaction or any later level owns the transaction, and only
		// OwnTransactionAndConnection also owns the connection.
		return new DbCommandScopeOptions
		{
			Connection = connection,
			Transaction = transaction,
			OwnsTransaction = ownership >= DbTransactionScopeOwnership.OwnTransaction,
			OwnsConnection = ownership == DbTransactionScopeOwnership.OwnTransactionAndConnection,
		};
	}

	public static DbCommandScopeOptions BeginScope(this DbTransaction transaction, DbTransactionScopeOwnership ownership) =>
		BeginScope(transaction, null, ownership);

	public static DbCommandScopeOptions BeginScope(this DbTransaction transaction, DbConnection connection) =>
		BeginScope(transaction, connection, DbTransactionScopeOwnership.None);

	public static DbCommandScopeOptions BeginScope(this DbTransaction transaction) =>
		BeginScope(transaction, null, DbTransactionScopeOwnership.None);
}
