namespace PelteVia.Data;

/// <summary>
/// What type of ownership over a database connection is stipulated.
/// </summary>
public enum DbTransactionScopeOwnership
{
    /// <summary>
    /// No ownership of anything is expressed.
    /// </summary>
    None = 0,
    /// <summary>
    /// The scope runs in the transaction it is given and leaves it to its owner.
    /// </summary>
    Delegate = None,
    /// <summary>
    /// A transaction without the connection.
    /// </summary>
    OwnTransaction = 1,
    /// <summary>
    /// Both a transaction and the underlying connection.
    /// </summary>
    OwnTransactionAndConnection = 2,
}
