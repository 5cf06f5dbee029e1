namespace PelteVia.Data;

/// <summary>
/// Decribes the resources used and, optionally, the ownership of such.
/// </summary>
[Flags]
public enum DbConnectionScopeFlags
{
    /// <summary>
    /// Whether the current context owns the underlying connection.
    /// </summary>
    ConnectionOwnership = 1 << 0,
    
    /// <summary>
    /// Whether the underlying connection does not have a transaction.
    /// </summary>
    WithoutTransaction = 1 << 1,

    /// <summary>
    /// The scope starts with no transaction: the caller gives it the transaction it runs in.
    /// </summary>
    Transaction = WithoutTransaction,

    /// <summary>
    /// The scope owns the connection and closes it when disposed.
    /// </summary>
    CloseOnDispose = ConnectionOwnership,
}
