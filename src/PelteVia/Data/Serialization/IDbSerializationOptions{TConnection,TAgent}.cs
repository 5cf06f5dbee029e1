using System.Data.Common;

namespace PelteVia.Data.Serialization;

/// <summary>
/// Un <see cref="IDbSerializationOptions"/> la cui istanziazione può essere fatta
/// conoscendo a priori le funzionalità del <see cref="DbConnection"/> che gestirà
/// la relativa sessione
/// </summary>
public interface IDbSerializationOptions<TConnection, out TAgent> : IDbSerializationOptions
    where TConnection : DbConnection
    where TAgent : IDbSerializationAgent
{
    /// <summary>
    /// The connection the session runs on, typed so options can use provider-specific features.
    /// </summary>
    TConnection                     Connection { get; }

    /// <summary>
    /// Builds the command scope options asynchronously from the typed connection, honoring
    /// cancellation.
    /// </summary>
    Func<TConnection, CancellationToken, ValueTask<DbCommandScopeOptions>>  ScopeConfiguration { get; }
    new IEnumerable<TAgent>         Agents { get; }

    /// <summary>
    /// Default bridge that exposes the typed agents through the untyped interface, so implementers
    /// declare the agents only once.
    /// </summary>
    IEnumerable<IDbSerializationAgent> IDbSerializationOptions.Agents => this.Agents.Cast<IDbSerializationAgent>();
}
