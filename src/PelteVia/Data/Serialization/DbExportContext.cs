using PelteVia.Data.Serialization.Internals;

namespace PelteVia.Data.Serialization;

/// <summary>
/// Fornisce informazioni sul contesto dell'istanza che viene generata in una serializzazione.
/// </summary>
/// <param name="Scope">L'<see cref="IDbSerializationScope" /> il cui ciclo di vita è associato a questo contesto.</param>
/// <param name="Options">Le opzioni per la serializzazione.</param>
public record DbExportContext(
        IDbSerializationScope Scope,
        IDbSerializationOptions Options)
    : BaseDbSerializationContext(Scope, Options)
{
    /// <summary>
    /// Il nome della tabella assegnato alle istanze generate.
    /// </summary>
    public string TableName { get; internal set; } = null!;
    /// <summary>
    /// L'istantanea creata dai dati forniti dal database.
    /// </summary>
    public IDbDataRowSnapshot RowSnapshot { get; internal set; } = null!;

    /// <summary>
    /// Crea un'istanza predefinita di <see cref="DbSerializedRecord" />.
    /// </summary>
    /// <param name="cancellationToken">Token di annullamento per la creazione del record predefinito.</param>
    public virtual ValueTask<DbSerializedRecord> CreateDefaultRecordAsync(CancellationToken cancellationToken)
    {
        // TableName and RowSnapshot start as null and must be assigned before this call. Otherwise
        // the record is built from null values.
        return new(new DbSerializedRecord(TableName, RowSnapshot, JsonOptions));
    }
}
