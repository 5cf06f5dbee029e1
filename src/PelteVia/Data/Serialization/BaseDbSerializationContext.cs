using System.Data;
using System.Text.Json;
using PelteVia.Data.Serialization.Internals;

namespace PelteVia.Data.Serialization;

/// <summary>
/// Informazioni di contesto sui dati serializzati.
/// </summary>
/// <param name="Scope">L'<see cref="IDbSerializationScope" /> il cui ciclo di vita è associato a questo contesto.</param>
/// <param name="Options">Le opzioni per la serializzazione.</param>
public abstract record BaseDbSerializationContext(
    IDbSerializationScope Scope,
    IDbSerializationOptions Options)
{
    /// <inheritdoc cref="IDbCommandScope.Connection" />
    public IDbConnection Connection => Scope.Connection;
    /// <inheritdoc cref="IDbCommandScope.Transaction" />
    public IDbTransaction Transaction => Scope.Transaction ?? throw new NotSupportedException();

    /// <summary>
    /// Le opzioni di serializzazione per il <code>dynamic</code> nelle opzioni assegnate.
    /// </summary>
    public JsonSerializerOptions JsonOptions => Options.JsonOptions;
}
