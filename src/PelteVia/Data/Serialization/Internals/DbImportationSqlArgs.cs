namespace PelteVia.Data.Serialization.Internals;

/// <param name="TableName">
///     <!-- Nome tabella -->
///     Nome tabella.
/// </param>
/// <param name="ColumnNames">
///     <!-- Colonne -->
///     Colonne.
/// </param>
/// <param name="ColumnParameters">
///     <!-- Parametri -->
///     Parametri.
/// </param>
/// <inheritdoc cref="DbSerializationScopeCore{TCommand,TParameter}.GetImportCommand(DbSerializedRecord,System.Func{DbImportationSqlArgs,string})" />
public readonly record struct DbImportationSqlArgs(DbIdentifier               TableName,
                                                   IEnumerable<DbIdentifier>  ColumnNames,
                                                   IEnumerable<DbIdentifier>  ColumnParameters);
