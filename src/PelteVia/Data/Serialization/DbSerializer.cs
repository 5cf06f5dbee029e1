using System.Data.Common;
using System.Runtime.CompilerServices;
using System.Text.Json;
using PelteVia.Data.Serialization.Internals;

namespace PelteVia.Data.Serialization;

/// <summary>
///     <!-- Serializzatore db -->
///     Oggetto per serializzare/deserializzare le informazioni di un database.
/// </summary>
public abstract class DbSerializer {
    /// <inheritdoc cref="CreateScopeAsync(IDbSerializationOptions,CancellationToken)" />
    protected abstract IDbSerializationScope CreateScope(in DbCommandScopeOptions scopeOptions);


    /// <summary>
    ///     <!-- Esegue un export del dump DB -->
    ///     Esegue un export del dump DB.
    /// </summary>
    /// <param name="destination">
    ///     <!-- A -->
    ///     Oggetto <see cref="Utf8JsonWriter" /> su cui scrivere il dump del DB.
    /// </param>
    /// <param name="options">
    ///     <!-- Opzioni di serializzazione DB -->
    ///     Opzioni di serializzazione DB.
    /// </param>
    /// <param name="cancellationToken">
    ///     <!-- Cancellation token -->
    ///     Cancellation token.
    /// </param>
    public async ValueTask ExportAsync(
        Utf8JsonWriter             destination,
        IDbSerializationOptions    options,
        CancellationToken          cancellationToken = default) {
        // The scope is awaited and disposed on every exit path, including when an agent or the
        // writer throws partway through.
        await using var scope = await CreateScopeAsync(options, cancellationToken).ConfigureAwait(false);

        var context = CreateExportContext(scope, options);


        // The whole dump is one top-level JSON array of records. ImportAsync reads it back with
        // DeserializeAsyncEnumerable, which streams the elements of a root array.
        destination.WriteStartArray();

        // When TableNames is set, it replaces listing the tables from the scope. TablesFilter
        // still applies to those names.
        var tablesQuery = options.TableNames?.ToAsyncEnumerable() ?? scope.ListTablesAsync(cancellationToken);

        await foreach (var tableName in tablesQuery.ConfigureAwait(false)) {
            if (!options.TablesFilter(tableName))
                continue;


            context.TableName = tableName;

            // The context object is reused across tables and rows. Its TableName and RowSnapshot
            // are overwritten before each agent call.
            await foreach (var rowSnapshot in scope.TakeSnapshotAsync(tableName, cancellationToken).ConfigureAwait(false)) {
                context.RowSnapshot = rowSnapshot;

                DbSerializedRecord?  record        = null;
                IDbSerializationAgent? recordByWho = null;


                // Agents are asked in their given order. The first one that returns a non-null
                // record wins, and later agents never see that row.
                foreach (var agent in options.Agents) {
                    record = await agent.ExportAsync(context, cancellationToken).ConfigureAwait(false);
                    if (record is null)
                        continue;

                    recordByWho = agent;

                    break;
                }

                // If no agent produced a record, the context builds the default one from the
                // current snapshot.
                record ??= await context.CreateDefaultRecordAsync(cancellationToken).ConfigureAwait(false);

                JsonSerializer.Serialize(destination, record, options.JsonOptions);
                // Agent stays null in the event when the default record was used.
                options.OnExported?.Invoke(this, new DbSerializationEventArgs(true, record) { Agent = recordByWho });
                recordByWho = null;
            }
        }

        destination.WriteEndArray();
    }

    /// <summary>
    ///     <!-- Esegue un export del dump DB -->
    ///     Esegue un export del dump DB.
    /// </summary>
    /// <param name="destination">
    ///     <!-- Flusso di scrittura -->
    ///     Flusso di scrittura.
    /// </param>
    /// <param name="options">
    ///     <!-- Opzioni di serializzazione DB -->
    ///     Opzioni di serializzazione DB.
    /// </param>
    /// <param name="cancellationToken">
    ///     <!-- Cancellation token -->
    ///     Cancellation token.
    /// </param>
    public async ValueTask ExportAsync(
        Stream                   destination,
        IDbSerializationOptions  options,
        CancellationToken        cancellationToken = default) {
        // Utf8JsonWriter does not take JsonSerializerOptions. The encoder, indentation and depth
        // limit are therefore copied over, so the array wrapper and the records are written the
        // same way.
        var jsonWriter = new Utf8JsonWriter(destination, new JsonWriterOptions {
                                                                                   Encoder     = options.JsonOptions.Encoder,
                                                                                   Indented    = options.JsonOptions.WriteIndented,
                                                                                   MaxDepth    = options.JsonOptions.MaxDepth,
                                                                               });
        // Disposing the writer flushes what it has buffered into the stream. Without it, the end
        // of the dump could stay unwritten.
        await using var jsonWriterScope = jsonWriter.ConfigureAwait(false);

        await ExportAsync(jsonWriter, options, cancellationToken).ConfigureAwait(false);
    }


    /// <summary>
    ///     <!-- Esegue un import del dump DB -->
    ///     Esegue un import del dump DB.
    /// </summary>
    /// <param name="source">
    ///     <!-- Flusso di lettura -->
    ///     Flusso di lettura.
    /// </param>
    /// <param name="options">
    ///     <!-- Opzioni di serializzazione DB -->
    ///     Opzioni di serializzazione DB.
    /// </param>
    /// <param name="cancellationToken">
    ///     <!-- Cancellation token -->
    ///     Cancellation token.
    /// </param>
    /// <exception cref="NotSupportedException">
    ///     <!-- La serializzazione non è supportata/valida -->
    ///     La serializzazione non è supportata/valida.
    /// </exception>
    public async ValueTask ImportAsync(
        Stream                   source,
        IDbSerializationOptions  options,
        CancellationToken        cancellationToken= default) {
        await using var scope = await CreateScopeAsync(options, cancellationToken).ConfigureAwait(false);


        var context = CreateImportContext(scope, options);


        // Null array elements are skipped. They reach neither the agents nor the Imported event.
        await foreach (var bkRecord in
                       JsonSerializer.DeserializeAsyncEnumerable<DbDeserializedRecord?>(source, options.JsonOptions, cancellationToken)
                                     .ConfigureAwait(false))
            if (bkRecord is not null) {
                context.Record = bkRecord;

                // Column names exist in the JSON only as dictionary keys. Each field gets its key
                // copied in here, and this must happen before any agent or the parameter naming
                // reads ColumnName.
                foreach (var (key, bkField) in context.Record.Fields) {
                    bkField.ColumnName = key;
                }

                bool? result     = null;
                var   wasMergedBy = null as IDbSerializationAgent;

                foreach (var agent in options.Agents) {
                    // Agents are tried in order until one returns a non-null result. True or false
                    // both count as handled. Null passes the record on to the next agent.
                    result ??= await agent.ImportAsync(context, cancellationToken).ConfigureAwait(false);
                    if (result is null)
                        continue;

                    wasMergedBy = agent;

                    break;
                }

                // When every agent returned null, the context's own import decides whether the
                // record was merged.
                var wasMerged = result ?? await context.ImportAsync(cancellationToken).ConfigureAwait(false);

                options.OnImported?.Invoke(this, new DbSerializationEventArgs(wasMerged, bkRecord) { Agent = wasMergedBy });
                wasMergedBy = null;
            }


        // The scope is disposed here with the extra flag, and again by the await using when the
        // method leaves.
        await ((IDbCommandScope)scope).DisposeAsync(true, cancellationToken);
    }


    /// <inheritdoc cref="CreateScopeAsync(IDbSerializationOptions, CancellationToken)"/>
    protected virtual async ValueTask<IDbSerializationScope> CreateScopeAsync(DbConnection connection, CancellationToken cancellationToken) {
        var scopeOptions = await connection.BeginScopeAsync(cancellationToken);
        return CreateScope(scopeOptions);
    }
    /// <summary>
    ///     <!-- Crea un riferimento a scopo -->
    ///     Crea un riferimento a scopo.
    /// </summary>
    /// <param name="options">
    ///     <!-- Opzioni Serializzatore db -->
    ///     Opzioni Serializzatore db.
    /// </param>
    /// <param name="cancellationToken">
    ///     <!-- Cancellation token -->
    ///     Cancellation token.
    /// </param>
    /// <returns>
    ///     <!-- A -->
    ///     Un <see cref="IDbSerializationScope" />.
    /// </returns>
    /// <exception cref="ArgumentNullException">
    ///     <!-- Parametro è null -->
    ///     <paramref name="options" /> è <see langword="null" />.
    /// </exception>
    protected async ValueTask<IDbSerializationScope> CreateScopeAsync(IDbSerializationOptions options, CancellationToken cancellationToken) {
        // With no ScopeConfiguration, the virtual connection overload runs. With one, CreateScope
        // is called directly, so an override of that overload is not used.
        if (options.ScopeConfiguration is not {} scopeConfig)
            return await CreateScopeAsync(options.Connection, cancellationToken).ConfigureAwait(false);

        var scopeOptions = await scopeConfig(options.Connection, cancellationToken).ConfigureAwait(false);
        var scope       = CreateScope(scopeOptions);

        return scope;
    }

    /// <summary>
    ///     <!-- Crea il contesto di esportazione -->
    ///     Crea il contesto di esportazione.
    /// </summary>
    /// <param name="scope">
    ///     <!-- A -->
    ///     Un <see cref="IDbSerializationScope" />.
    /// </param>
    /// <param name="options">
    ///     <!-- Opzioni di serializzazione del DB -->
    ///     Opzioni di serializzazione del DB.
    /// </param>
    /// <returns>
    ///     <!-- A -->
    ///     Un <see cref="DbExportContext" />.
    /// </returns>
    /// <exception cref="ArgumentNullException">
    ///     <!-- Parametro è null -->
    ///     <para><paramref name="scope" /> è <see langword="null" />.</para>
    ///     <para>- oppure -</para>
    ///     <para><paramref name="options" /> è <see langword="null" />.</para>
    /// </exception>
    protected virtual DbExportContext CreateExportContext(IDbSerializationScope  scope,
                                                          IDbSerializationOptions options)
        => new(scope, options);

    /// <summary>
    ///     <!-- Crea il contesto di importazione -->
    ///     Crea il contesto di importazione.
    /// </summary>
    /// <param name="scope">
    ///     <!-- A -->
    ///     Un <see cref="IDbSerializationScope" />.
    /// </param>
    /// <param name="options">
    ///     <!-- Opzioni di serializzazione del DB -->
    ///     Opzioni di serializzazione del DB.
    /// </param>
    /// <returns>
    ///     <!-- A -->
    ///     Un <see cref="DbImportContext" />.
    /// </returns>
    /// <exception cref="ArgumentNullException">
    ///     <!-- Parametro è null -->
    ///     <para><paramref name="scope" /> è <see langword="null" />.</para>
    ///     <para>- oppure -</para>
    ///     <para><paramref name="options" /> è <see langword="null" />.</para>
    /// </exception>
    protected virtual DbImportContext CreateImportContext(IDbSerializationScope  scope,
                                                          IDbSerializationOptions options)
        => new(scope, options);

    /// <summary>
    /// This private subclass exists so System.Text.Json has a constructor marked for
    /// deserialization, binding the JSON "table" and "fields" to the base record.
    /// </summary>
    private class DbDeserializedRecord : DbSerializedRecord {
        [System.Text.Json.Serialization.JsonConstructor]
        public DbDeserializedRecord(string table, IReadOnlyDictionary<string, DbSerializedRecordField> fields)
            : base(table, fields) { }
    }
}
