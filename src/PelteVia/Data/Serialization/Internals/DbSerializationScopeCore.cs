/*
 * Builds and caches the database commands used to snapshot tables and insert deserialized records.
 * Snapshot commands are cached per table name, and import commands per generated SQL text. A
 * reused import command gets fresh parameter objects on each call. Parameters are named from field
 * index and sanitized column name, and their values come from ValueDeserializer. Command and
 * parameter creation and identifier escaping are supplied by the constructor, so this class holds
 * no provider-specific logic.
 */
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Text;

namespace PelteVia.Data.Serialization.Internals;

/// <inheritdoc cref="IDbSerializationScope{TCommand, TParameter}" />
[EditorBrowsable(EditorBrowsableState.Never)]
public sealed class DbSerializationScopeCore<TCommand, TParameter>
    where TCommand : DbCommand
    where TParameter : DbParameter {
    /// <summary>
    ///     <!-- Factory comandi -->
    ///     Factory comandi.
    /// </summary>
    public CommandFactoryDelegate CommandFactory {
        // Called with an empty parameter list for snapshots, and with the built parameters for the
        // first import of each distinct SQL text.
        get;
        init;
    }


    /// <summary>
    ///     <!-- Factory dei parametri -->
    ///     Factory dei parametri.
    /// </summary>
    public ParameterFactoryDelegate ParametersFactory {
        get;
        init;
    }


    /// <summary>
    ///     <!-- Esegue un escape SQL sul testo -->
    ///     Esegue un escape SQL sul testo.
    /// </summary>
    public Func<string, DbIdentifier> SqlEscaper {
        // Applied to the table name and to every column key before they appear in import SQL.
        get;
        init;
    }


    /// <summary>
    /// Both caches live as long as this instance, with no eviction, so a long import keeps one
    /// command per distinct column layout.
    /// </summary>
    private readonly Dictionary<string, TCommand> _importCommandsCache = [],
                                                  _snapCommandCache    = [];


    /// <summary>
    ///     <!-- Converter -->
    ///     Converter.
    /// </summary>
    public ValueDeserializerDelegate ValueDeserializer {
        // Replaceable through init. The default throws when a field cannot be decoded, which stops
        // the import.
        get;
        init;
    } = DefaultDeserializer;

    /// <summary>
    ///     <!-- Costruisce l'oggetto -->
    ///     Costruisce l'oggetto.
    /// </summary>
    /// <param name="parameterFactory">
    /// <!-- Delegato "factory" -->
    /// <inheritdoc cref="ParametersFactory" />
    /// </param>
    /// <param name="commandFactory">
    /// <!-- Delegato "factory" -->
    /// <inheritdoc cref="CommandFactory" />
    /// </param>
    /// <param name="sqlEscaper">
    /// <!-- Escaper -->
    /// <inheritdoc cref="SqlEscaper" />
    /// </param>
    public DbSerializationScopeCore(ParameterFactoryDelegate          parameterFactory,
                                    CommandFactoryDelegate            commandFactory,
                                    Func<string, DbIdentifier>        sqlEscaper) {
        ParametersFactory = parameterFactory;
        CommandFactory    = commandFactory;
        SqlEscaper        = sqlEscaper;
    }

    /// <inheritdoc cref="IDbSerializationScope.GetSnapshotCommand"/>
    public TCommand GetSnapshotCommand(DbIdentifier tableName, Func<DbSerializationSnapshotSqlArgs, string>? sqlGenerator = null) {
        // A cache hit returns before sqlGenerator is consulted, so a different generator passed
        // later for the same table has no effect.
        if (_snapCommandCache.TryGetValue(tableName.AsString, out var cmd))
            return cmd;


        // Falls back to SELECT * when no generator is given or it returns null.
        var sql = sqlGenerator?.Invoke(new DbSerializationSnapshotSqlArgs(tableName))
               ?? $"SELECT * FROM {tableName}";

        cmd = CommandFactory(sql, []);

        return _snapCommandCache[tableName.AsString] = cmd;
    }


    /// <summary>
    ///     <!-- Ottiene il comando -->
    ///     Ottiene il comando.
    /// </summary>
    /// <param name="record">
    ///     <!-- Elemento correlato -->
    ///     Elemento correlato.
    /// </param>
    /// <param name="sqlBuilder">
    ///     <!-- Generatore SQL -->
    ///     Generatore SQL.
    /// </param>
    /// <returns>
    ///     <!-- A -->
    ///     Un <typeparamref name="TCommand" />.
    /// </returns>
    /// <exception cref="ArgumentNullException">
    ///     <!-- Parametro è null -->
    ///     <paramref name="record" /> è <see langword="null" />.
    /// </exception>
    public TCommand GetImportCommand(DbSerializedRecord   record,
                                     Func<DbImportationSqlArgs, string>? sqlBuilder = null) {
        var paramFactory = ParametersFactory;
        var tableName    = SqlEscaper(record.Table);

        var parameters = record.Fields.Values
                                      .Select((r, i) => {
                                           // The index prefix keeps names unique even when columns
                                           // sanitize alike. For example, "a-b" at index 0 and "a
                                           // b" at index 1 become "@f0_a_b" and "@f1_a_b".
                                           var pNamePrefix = $"@f{i}_{GetColParamName(r.ColumnName)}";
                                           var p           = paramFactory(pNamePrefix, r.ColumnType);

                                           // The value is decoded eagerly for every field, so a
                                           // single undecodable field throws before any SQL runs.
                                           p.Value = ValueDeserializer(r);
                                           return p;
                                       })
                                      .ToArray();

        // Pairs with parameters by position, so it relies on Keys and Values of the same
        // dictionary enumerating in the same order.
        var colDefs = record.Fields.Keys
                            .Select(SqlEscaper)
                            .ToArray();

        // The column-to-parameter sequence is lazy. It is only enumerated when the SQL builder
        // reads it.
        var importArgs = new DbImportationSqlArgs(tableName,
                                                  colDefs,
                                                  parameters.Select((p, i) => new DbIdentifier(colDefs[i], p.ParameterName)));


        var sql   = (sqlBuilder ?? DefaultImportSqlBuilder)(importArgs);
        var theCmd = (TCommand?) null;

        // Records with the same table and the same ordered columns produce identical SQL, so they
        // share one command.
        if (!_importCommandsCache.TryGetValue(sql, out theCmd)) {
            // The first occurrence creates the command with these parameter objects and caches it.
            return _importCommandsCache[sql] = CommandFactory(sql, parameters);
        }


        // On reuse, each parameter is replaced by name. With the default builder, the names are
        // part of the SQL, so equal SQL implies equal names.
        foreach (var par in parameters)
            theCmd.Parameters[par.ParameterName] = par;


        return theCmd;
    }

    /// <inheritdoc cref="IDbSerializationScope.ImportAsync(DbSerializedRecord, Func{DbImportationSqlArgs,string}, CancellationToken)"/>
    public async ValueTask<bool> ImportAsync(DbSerializedRecord record,
                                             Func<DbImportationSqlArgs, string>? sqlBuilder,
                                             CancellationToken cancellationToken = default) {
        var affectedRows = await GetImportCommand(record, sqlBuilder).ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        // Returns false when the statement affects zero rows, and true for one or more.
        return affectedRows > 0;
    }

    /// <inheritdoc cref="ImportAsync(DbSerializedRecord, Func{DbImportationSqlArgs,string}, CancellationToken)"/>
    public ValueTask<bool> ImportAsync(DbSerializedRecord record, CancellationToken cancellationToken = default)
        => ImportAsync(record, sqlBuilder : null, cancellationToken);


    /// <summary>
    /// Works on a copy of the characters, so the input string is untouched. Every character that is
    /// not an ASCII letter or digit becomes '_'. For example, "Prezzo €" becomes "Prezzo__", and an
    /// accented letter such as 'è' also becomes '_'.
    /// </summary>
    private static ReadOnlySpan<char> GetColParamName(string columnName) {
        var colNameWithInvalidCharReplaced = columnName.ToCharArray();
        var pNameSpan                      = colNameWithInvalidCharReplaced.AsSpan();

        for (var i = 0; i < pNameSpan.Length; i++) {
            var colChar = pNameSpan[i];

            pNameSpan[i] = char.IsAscii(colChar) && char.IsLetterOrDigit(colChar)
                               ? colChar
                               : '_';
        }

        return pNameSpan;
    }

    /// <summary>
    /// A null result from TryDeserialize becomes a NotSupportedException naming the out value and
    /// the column.
    /// </summary>
    private static object? DefaultDeserializer(DbSerializedRecordField recordField)
        => recordField.TryDeserialize(out var dbType)
        ?? throw new NotSupportedException($"Impossibile deserializzare il valore {dbType} per {recordField.ColumnName}.");


    /// <summary>
    /// For table T with columns A and B, this produces "INSERT INTO T (A, B) VALUES (p0, p1)",
    /// where each list is joined with a comma and a space.
    /// </summary>
    private static string DefaultImportSqlBuilder(DbImportationSqlArgs args)
        => new StringBuilder().Append("INSERT INTO")
                              .Append(' ')
                              .Append(args.TableName)
                              .Append(' ')
                              .Append('(')
                              .Append(string.Join(", ", args.ColumnNames))
                              .Append(')')
                              .Append(" VALUES ")
                              .Append('(')
                              .Append(string.Join(", ", args.ColumnParameters))
                              .Append(')')
                              .ToString();


    /// <summary>
    ///     <!-- Delegate di factory comando -->
    ///     Delegate di factory comando.
    /// </summary>
    public delegate TCommand CommandFactoryDelegate(string sql, IReadOnlyCollection<TParameter> parameters);

    /// <summary>
    ///     <!-- Delegate di factory parametro -->
    ///     Delegate di factory parametro.
    /// </summary>
    public delegate TParameter ParameterFactoryDelegate(string name, DbType? dataType);

    /// <summary>
    ///     <!-- Deserializzatore del valore -->
    ///     Deserializzatore del valore.
    /// </summary>
    public delegate object? ValueDeserializerDelegate(DbSerializedRecordField recordField);
}
