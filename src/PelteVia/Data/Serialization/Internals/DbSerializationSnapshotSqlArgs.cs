namespace PelteVia.Data.Serialization.Internals;

/// <summary>
/// Rappresenta la lista dei parametri da inviare.
/// </summary>
/// <param name="TableName"> Il nome della tabella. </param>
public readonly record struct DbSerializationSnapshotSqlArgs(DbIdentifier TableName);
