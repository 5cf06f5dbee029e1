/*
 * Runs versioned schema migrations against a database connection. Registered steps are grouped by
 * their (initial, final) version pair, and the highest final version seen becomes the target. Run
 * and RunAsync first read the last applied migration through a non-exclusive scope and return
 * early when the schema is already at the target. Otherwise they open a write-locked scope, read
 * the version again, compute a chain of steps from the current version to the target and hand it
 * to ApplyMigrations. When savepoints are enabled and supported, each applied step is recorded and
 * followed by a savepoint, so a later failure rolls back only to the last completed step and
 * commits the rest. Derived classes supply the scopes through BeginMigrationScope and
 * BeginMigrationScopeAsync.
 */
using System.Data;
using System.Data.Common;
using PelteVia.Data;
using PelteVia.Resilience;
using PelteVia.Threading;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace PelteVia.Data.Migration;

using Internals;

/// <summary>
/// TConnection is the concrete connection type handed to Run and to the derived scope factories,
/// and TBaseMigration is the type accepted by the typed Add and TryAdd overloads; the
/// IDbMigrationManager members cast to these types and throw InvalidCastException for any other
/// type.
/// </summary>
public abstract class BaseDbMigrationManager<TConnection, TBaseMigration> : IDbMigrationManager
    where TConnection : DbConnection
    where TBaseMigration : IDbMigration
{
    /// <summary>
    /// A null tableName falls back to a fixed default table name and a null logger to NullLogger,
    /// so both are set once the constructor has run.
    /// </summary>
    protected BaseDbMigrationManager(string tableName, ILogger? log = null)
    {
        TableName = tableName ?? "XDK$Migrations";
        Logger = log ?? NullLogger.Instance;
    }

    /// <summary>Numero massimo di riprove in caso di eccezioni durante la migrazione iniziale.</summary>
    protected uint MaxRetriesForOpen { get; init; } = 3;

    /// <summary>Funzione da chiamare prima di ogni riprova durante la migrazione iniziale.</summary>
    protected Func<uint, TimeSpan> DelayForOpenAttempt { get; init; } = static attempt => TimeSpan.FromMilliseconds((attempt - 1) * 250);

    #region Aggiunta migrazioni

#pragma warning disable CA1859

    /// <summary>
    /// Migrations keyed by their version pair; each list keeps insertion order, and
    /// CalculateMigrationPath appends every migration of a chosen key in that order.
    /// </summary>
    private readonly Dictionary<MigrationId, List<TBaseMigration>> _migrations = [];

    /// <summary>
    /// Returns false without storing the migration when another one is already registered for the
    /// same initial and final version.
    /// </summary>
    public bool TryAdd(TBaseMigration migration)
    {
        MigrationId key = new(migration.InitialVersion, migration.FinalVersion);
        return TryAdd(key, migration);
    }

    public bool TryAdd<TMigration>() where TMigration : TBaseMigration, new()
    {
        return TryAdd(new TMigration());
    }

    /// <summary>
    /// Unlike TryAdd, a migration whose version pair is already registered is appended to that
    /// pair's list, so all of them run, in the order added, whenever the pair is on the path.
    /// </summary>
    public void Add(TBaseMigration migration)
    {
        MigrationId key = new(migration.InitialVersion, migration.FinalVersion);
        // Append if already exists.
        if (!TryAdd(key, migration)) _migrations[key].Add(migration);
    }

    public void Add<TMigration>() where TMigration : TBaseMigration, new()
    {
        Add(new TMigration());
    }

    /// <summary>
    /// TargetVersion only grows: it becomes the new migration's FinalVersion when none is set or
    /// when that version is higher. For example, adding null→1, then 1→3, then 1→2 leaves
    /// TargetVersion at 3. Appending to an existing list never touches it, since that pair's final
    /// version was already counted.
    /// </summary>
    private bool TryAdd(MigrationId key, TBaseMigration migration)
    {
        var created = _migrations.TryAdd(key, [migration]);
        if (created && (TargetVersion is null || TargetVersion < migration.FinalVersion)) TargetVersion = migration.FinalVersion;
        return created;
    }

#pragma warning restore CA1859

    /// <summary>
    /// Explicit interface members cast to TBaseMigration, so a migration of another type throws
    /// InvalidCastException instead of being stored.
    /// </summary>
    bool IDbMigrationManager.TryAdd(IDbMigration migration) => TryAdd((TBaseMigration)migration);

    bool IDbMigrationManager.TryAdd<TMigration>() => ((IDbMigrationManager)this).TryAdd(new TMigration());

    void IDbMigrationManager.Add(IDbMigration migration) => Add((TBaseMigration)migration);

    void IDbMigrationManager.Add<TMigration>() => ((IDbMigrationManager)this).Add(new TMigration());

    #endregion
    #region Parametri di funzionamento

    /// <summary>
    /// Changed only through the private setter, by the private TryAdd when a new version pair is
    /// registered.
    /// </summary>
    private int? _targetVersion;

    /// <summary>Versione dello schema da raggiungere.</summary>
    public int? TargetVersion
    {
        get => _targetVersion;
        private set => _targetVersion = value;
    }

    /// <summary>Specifica se le migrazioni possono essere eseguite utilizzando dei <c>SAVEPOINT</c> intermedi.</summary>
    public bool PartialCommits { get; set; } = true;

    /// <summary>Indica se la collezione delle migrazioni deve essere validata ad ogni chiamata a <see cref="Run(TConnection)"/>
    /// o a <see cref="RunAsync(TConnection, CancellationToken)"/>.</summary>
    public bool Validate { get; set; } = true;

    /// <summary>Indica se sia accettabile che uno schema remoto si trovi ad una versione più avanzata di quella di destinazione.</summary>
    public bool AllowBeyondTargetVersion { get; set; }

    #region-- PartialCommitScope --
    /// <summary>
    /// State shared by ApplyMigrations, the partial-commit hooks and the rollback hooks during one
    /// run: the transaction, the task id used in savepoint names, the migration just applied and
    /// the name of the most recent savepoint.
    /// </summary>
    protected sealed record PartialCommitScope(
        DbTransaction Transaction,
        string TransactionId
        )
    {
        #region Campi dati
        /// <summary>
        /// Assigned by ApplyMigrations before each OnPartialCommit call; GenerateSavepointName
        /// reads it, so it has to be set first.
        /// </summary>
        public IDbMigration Migration { get; internal set; }
        /// <summary>
        /// A field rather than a property so SetSavePoint can pass it by reference; it stays null
        /// until the first savepoint is set, which OnRollback treats as having nothing to roll back
        /// to.
        /// </summary>
        public string? LastSavepoint;
        #endregion
        #region Metodi di utilità

        /// <summary>
        /// Builds the name from the task id and the version pair, writing null for a missing
        /// initial version: task id ab12c and a migration from nothing to version 1 give
        /// mig_ab12c_null_1.
        /// </summary>
        public string GenerateSavepointName()
        {
            return $"mig_{TransactionId}_{Migration.InitialVersion?.ToString() ?? "null"}_{Migration.FinalVersion}";
        }
        #endregion
    }
    #endregion
    #region-- MigrationId --

    /// <summary>
    /// Value equality on both versions makes this usable as the dictionary key, so two migrations
    /// with the same pair share one entry; InitialVersion null matches a schema with no applied
    /// migration.
    /// </summary>
    private readonly record struct MigrationId(
        int? InitialVersion,
        int FinalVersion
        ) 
    { }

    #endregion


    /// <summary>Logger.</summary>
    public ILogger Logger { protected get; init; }

    /// <inheritdoc/>
    public IEnumerable<TBaseMigration> Migrations => _migrations.Values.SelectMany(w => w);

    IEnumerable<IDbMigrationDefinition> IDbMigrationManager.Migrations => Migrations.Select(w => (IDbMigrationDefinition)w);

    /// <summary>Nome della tabella di metadati che permette al manager di funzionare.</summary>
    public string TableName { get; init; }

    #endregion
    #region Funzioni di utilità

    /// <summary>
    /// Implemented by the derived class: writeLock false is used for the preliminary version read,
    /// true for the scope in which migrations are applied; ApplyMigrations requires that scope to
    /// expose a DbTransaction.
    /// </summary>
    protected abstract IDbMigrationScope BeginMigrationScope(TConnection connection, bool writeLock);

    protected abstract Task<IDbMigrationScope> BeginMigrationScopeAsync(TConnection connection, bool writeLock, CancellationToken cancellationToken);

    #region-- ApplyMigrations/Async --

    /// <summary>
    /// Applies migrationPath in order within the scope's transaction. For each step it builds a
    /// record with the start time, applies the migration, stores the record with its completion
    /// time through Insert, adds it to the results and asks OnPartialCommit for a savepoint. Any
    /// exception that isn't already a DbMigrationException is wrapped in one carrying the failed
    /// record. The outer handler then calls OnRollback and rethrows; a rollback failure is logged
    /// rather than replacing the original exception.
    /// </summary>
    protected virtual IReadOnlyList<IDbMigrationResult> ApplyMigrations(IDbMigrationScope migrationScope, IReadOnlyList<IDbMigration> migrationPath)
    {
        var results = new List<IDbMigrationResult>(migrationPath.Count);
        var connection = (TConnection)migrationScope.Connection;

        // Oggetto per gestire i SAVEPOINT intermedi, inizializzato di seguito.
        var transaction = (migrationScope.Transaction as DbTransaction) ?? throw new InvalidOperationException("Transazione necessaria");
        // TaskId is set by InitMigrationTask in Run before this is called; savepoint names can't
        // be built without it, so the method refuses to start.
        var transactionId = migrationScope.TaskId ?? throw new InvalidOperationException("Task di migrazione non inizializzato");
        var commitScope = new PartialCommitScope(transaction, transactionId);

        try
        {
            foreach (var migration in migrationPath)
            {
                // The start time is taken here, before Apply, so the record's duration covers the
                // migration itself.
                var record = CreateMigrationRecord(connection, migration);
                try
                {
                    LogApplyBegin(connection, record);
                    migration.Apply(transaction);

                    // Registra l'operazione avvenuta con successo, impostando anche la data di fine.
                    record = new(record, DateTime.UtcNow);
                    // The record is written only after Apply returns, so a failed migration never
                    // reaches Insert or the result list.
                    migrationScope.Insert(record, record.StartedAt, record.CompletedAt!.Value);
                    results.Add(record);
                    LogApplyComplete(connection, record);

                    // Prova a commit, se possibile
                    commitScope.Migration = migration;
                    // Migration must point at the step just applied so that the savepoint name
                    // reflects the version reached.
                    if (OnPartialCommit(commitScope)) LogApplyCheckpoint(connection, commitScope);
                }
                catch (DbMigrationException)
                {
                    // Already wrapped, so it passes through unchanged instead of being wrapped a
                    // second time.
                    throw;
                }
                catch (Exception ex)
                {
                    throw DbMigrationException.Failure(this, record, GetConnectionName(connection), ex);
                }
            }
        }
        catch
        {
            try
            {
                 // With savepoints, this undoes only the failed step and commits the completed
                 // ones; without them, OnRollback does nothing and the scope's own handling
                 // decides the outcome.
                 OnRollback(commitScope);
            }
            catch (Exception ex)
            {
                LogRollbackFailed(connection, ex);
            }

            // The original exception propagates even when the rollback itself failed.
            throw;
        }

        // Rilascia le risorse se ereditate
        migrationScope.Dispose(true);

        // Reached only when every step succeeded; empty when migrationPath is empty.
        return results;
    }

    /// <summary>
    /// Same sequence as ApplyMigrations, but it awaits ApplyAsync, InsertAsync and the async
    /// partial-commit and rollback hooks, passing the cancellation token to each. A cancellation
    /// during a step is caught like any other exception, so it is wrapped and triggers
    /// OnRollbackAsync.
    /// </summary>
    protected virtual async Task<IReadOnlyList<IDbMigrationResult>> ApplyMigrationsAsync(IDbMigrationScope migrationScope, IReadOnlyList<IDbMigration> migrationPath, CancellationToken cancellationToken)
    {
        var connection = (TConnection)migrationScope.Connection;
        var results = new List<IDbMigrationResult>(migrationPath.Count);

        // Oggetto per gestire i SAVEPOINT intermedi, inizializzato di seguito.
        var transaction = (migrationScope.Transaction as DbTransaction) ?? throw new InvalidOperationException("Transazione necessaria");
        var transactionId = migrationScope.TaskId ?? throw new InvalidOperationException("Task di migrazione non inizializzato");
        var commitScope = new PartialCommitScope(transaction, transactionId);

        try
        {
            foreach (var migration in migrationPath)
            {
                var record = CreateMigrationRecord(connection, migration);
                try
                {
                    LogApplyBegin(connection, record);
                    await migration.ApplyAsync(transaction, cancellationToken).ConfigureAwait(false);

                    // Registra l'operazione avvenuta con successo, impostando anche la data di fine.
                    record = new(record, DateTime.UtcNow);
                    await migrationScope.InsertAsync(record, record.StartedAt, record.CompletedAt!.Value, cancellationToken).ConfigureAwait(false);
                    results.Add(record);
                    LogApplyComplete(connection, record);

                    // Prova a commit, se possibile
                    commitScope.Migration = migration;
                    if (await OnPartialCommitAsync(commitScope, cancellationToken).ConfigureAwait(false)) LogApplyCheckpoint(connection, commitScope);
                }
                catch (DbMigrationException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    throw DbMigrationException.Failure(this, record, GetConnectionName(connection), ex);
                }
            }
        }
        catch
        {
            try
            {
                await OnRollbackAsync(commitScope, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LogRollbackFailed(connection, ex);
            }

            throw;
        }

        // Rilascia le risorse se ereditate
        await migrationScope.DisposeAsync(true, cancellationToken);

        return results;
    }

    #endregion
    #region-- GetLastAppliedMigration --

    /// <summary>
    /// Returns the most recently applied migration recorded by the scope, or null, which Run treats
    /// as no migration applied and so starts the path from a null initial version.
    /// </summary>
    protected virtual IDbMigrationResult? GetLastAppliedMigration(IDbMigrationScope migrationScope)
    {
        return migrationScope.SelectLast();
    }

    /// <summary>
    /// Not virtual, unlike the synchronous version, so RunAsync always asks the scope directly.
    /// </summary>
    protected Task<IDbMigrationResult?> GetLastAppliedMigrationAsync(IDbMigrationScope scope, CancellationToken cancellationToken)
    {
        return scope.SelectLastAsync(cancellationToken);
    }

    #endregion
    #region-- On*PartialCommit/Async --

    /// <summary>
    /// SetSavePoint puts a fresh name into LastSavepoint and returns what Variable.Exchange yields,
    /// or null when savepoints are off or unsupported. A non-null value is released before the name
    /// now in LastSavepoint is saved. The return value only says whether a savepoint was set, which
    /// decides whether a checkpoint is logged.
    /// </summary>
    protected virtual bool OnPartialCommit(PartialCommitScope commitScope)
    {
        var newSavepoint = SetSavePoint(commitScope);

        // Rilascia il vecchio SAVEPOINT.
        if (newSavepoint is not null) commitScope.Transaction.Release(newSavepoint);

        // Nessun nuovo SAVEPOINT.
        if (commitScope.LastSavepoint == null) return false;

        // Salvataggio parziale.
        commitScope.Transaction.Save(commitScope.LastSavepoint);
        return true;
    }

    /// <summary>
    /// Async counterpart of OnPartialCommit, using ReleaseAsync and SaveAsync with the same order
    /// and return value.
    /// </summary>
    protected virtual async ValueTask<bool> OnPartialCommitAsync(PartialCommitScope commitScope, CancellationToken cancellationToken)
    {
        var newSavepoint = SetSavePoint(commitScope);

        // Rilascia il vecchio SAVEPOINT.
        if (newSavepoint is not null) await commitScope.Transaction.ReleaseAsync(newSavepoint, cancellationToken).ConfigureAwait(false);

        // Nessun nuovo SAVEPOINT.
        if (commitScope.LastSavepoint == null) return false;

        // Salvataggio parziale.
        await commitScope.Transaction.SaveAsync(commitScope.LastSavepoint, cancellationToken).ConfigureAwait(false);
        return true;
    }

    #endregion
    #region-- On*Rollback/Async --

    /// <summary>Effettua il rollback verso l'ultimo punto di rollback valido.</summary>
    protected virtual void OnRollback(PartialCommitScope commitScope)
    {
        // LastSavepoint names the savepoint taken after the last completed step.
        var savepoint = commitScope.LastSavepoint;

        // Lasciamo che venga gestito da TransactionScope se non vengono effettuati commit parziali.
        if (savepoint == null) return;

        // ROLLBACK verso l'ultimo SAVEPOINT valido.
        commitScope.Transaction.Rollback(savepoint);
        // After rolling back to that savepoint, the transaction is committed, so steps that
        // completed before the failure stay applied while the failed step is undone. For example,
        // path 1→2, 2→3 failing during 2→3 leaves the schema changes of 1→2 committed.
        commitScope.Transaction.Commit();
    }

    protected virtual async ValueTask OnRollbackAsync(PartialCommitScope commitScope, CancellationToken cancellationToken)
    {
        var savepoint = commitScope.LastSavepoint;

        // Lasciamo che venga gestito da TransactionScope se non vengono effettuati commit parziali.
        if (savepoint == null) return;

        // Same rollback-then-commit sequence as OnRollback, awaited with the given token.
        await commitScope.Transaction.RollbackAsync(savepoint, cancellationToken).ConfigureAwait(false);
        await commitScope.Transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    #endregion

    /// <summary>Recupera il nome del database da una connessione.</summary>
    /// <returns>La proprietà <see cref="DbConnection.DataSource"/> se contiene dei caratteri o <see cref="DbConnection.Database"/> in caso contrario.</returns>
    /// <remarks>Alcuni tipi di connessioni non gestiscono la proprietà <see cref="DbConnection.DataSource"/> restituendo stringhe vuote.
    /// Questo metodo le corregge automaticamente.</remarks>
    protected virtual string GetConnectionName(TConnection connection)
    {
        // A connection whose DataSource is empty or null fails the pattern and yields its Database
        // name instead.
        return connection.DataSource is { Length: > 0 } dataSource ? dataSource : connection.Database;
    }

    #endregion
    #region Esecuzione della migrazione

    /// <summary>
    /// A new empty array on each access, returned whenever no migration is needed.
    /// </summary>
    private static IDbMigrationResult[] EmptyResultSet => [];

    /// <inheritdoc/>
    public IReadOnlyList<IDbMigrationResult> Run(TConnection connection)
    {
        // Validate manager paths
        if (Validate) ValidatePaths();

        // Migrations aren't needed.
        if (TargetVersion is not int targetVersion) return EmptyResultSet;

        // At first, assume non-exclusive access.
        LogRunStarting(connection);

        // First phase: read the current version without a write lock, retrying up to
        // MaxRetriesForOpen attempts. If the schema is already at the target, the run ends here
        // without taking the exclusive scope. Any failure, including RemoteTooRecent from
        // IsUpToDate, is only logged as a warning, and the exclusive phase repeats the check.
        try
        {
            var retryCtx = new RetryContext 
            { 
                MaxAttempts = MaxRetriesForOpen 
            };

            var initialSchema = retryCtx.Invoke<IDbMigrationResult?>((ref RetryContext ctx, uint attempt) =>
            {
                // The delay comes before each attempt; with the default delay function, attempt 1
                // waits 0 ms, attempt 2 waits 250 ms and attempt 3 waits 500 ms.
                Thread.Sleep(DelayForOpenAttempt(attempt));

                // The read-only scope is disposed as soon as the version is read, so it holds
                // nothing between the two phases.
                using var scope = BeginMigrationScope(connection, false);
                return GetLastAppliedMigration(scope);

            });


            // Stops when the schema is already at or beyond the target; IsUpToDate throws when
            // it's beyond and that isn't allowed.
            if (IsUpToDate(connection, initialSchema, targetVersion)) return EmptyResultSet;
            LogRunStartingFrom(connection, initialSchema);
        }
        catch (Exception ex)
        {
            LogRunExclusiveRequiredWarning(ex);
        }

        // Begins the migration scope...
        try
        {
            // Second phase: open a write-locked scope and read the version again under that lock,
            // since the first read was taken without it and may no longer hold.
            LogRunExclusiveStarting(connection);

            var retryCtx = new RetryContext
            {
                MaxAttempts = MaxRetriesForOpen
            };

            var (scope, initialSchema) = retryCtx.Invoke<(IDbMigrationScope, IDbMigrationResult?)>((ref RetryContext ctx, uint attempt) =>
            {
                // Each attempt opens its own scope; if the read fails, that scope is disposed
                // before the exception reaches RetryContext, so a failed attempt leaves no scope
                // open. Only the successful attempt's scope is returned, and the using block below
                // owns it.
                var attemptScope = BeginMigrationScope(connection, true);
                try
                {
                    Thread.Sleep(DelayForOpenAttempt(attempt));
                    return (attemptScope, GetLastAppliedMigration(attemptScope));
                }
                catch
                {
                    attemptScope.Dispose(out _);
                    throw;
                }

            });
            IReadOnlyList<IDbMigrationResult> results;
            // The using block disposes the scope on every exit, including the early return and
            // failures inside ApplyMigrations.
            using (scope)
            {
                // The task id must be assigned before ApplyMigrations, which refuses to run
                // without it and embeds it in savepoint names.
                LogRunExclusiveStarted(connection, InitMigrationTask(scope));
                if (IsUpToDate(connection, initialSchema, targetVersion)) return EmptyResultSet;

                // A null initial version selects the migrations registered from no version. For
                // example, with null→1, 1→2 and 2→3 registered, a schema at 1 and target 3 give
                // the path 1→2, 2→3.
                var migrationPath = CalculateMigrationPath(initialSchema?.FinalVersion, targetVersion);
                LogRunStarted(connection, migrationPath);

                // Do the migration!
                results = ApplyMigrations(scope, migrationPath);

                // Release resources
                scope.Dispose(true);
            }

            // The last applied record gives the final version; if the path applied nothing, the
            // schema read at the start is logged instead.
            var finalSchema = results.LastOrDefault() ?? initialSchema;
            if (finalSchema != null) LogRunCompleted(connection, finalSchema);
            return results;
        }
        catch (Exception ex)
        {
            // Failures in this phase are logged as critical and always leave as
            // DbMigrationException: existing ones are rethrown, and anything else is wrapped with
            // the connection name.
            LogRunFailed(connection, ex);
            if (ex is DbMigrationException) throw;
            throw DbMigrationException.Failure(this, connection, GetConnectionName(connection), ex);
        }
    }

    /// <inheritdoc cref="Run(TConnection)"/>
    public async Task<IReadOnlyList<IDbMigrationResult>> RunAsync(TConnection connection, CancellationToken cancellationToken = default)
    {
        // Same two-phase sequence as Run, with async scope creation, Task.Delay honouring the
        // cancellation token, and an AsyncRetryContext rented for each phase and disposed in
        // finally.
        if (Validate) ValidatePaths();
        if (TargetVersion is not int targetVersion) return EmptyResultSet;

        // Assume non-exclusive transaction access.
        LogRunStarting(connection);

        // Retrieves the current database schema to decide which migration performs.
        try
        {
            IDbMigrationResult? initialSchema;
            var retryCtx = AsyncRetryContext.Rent(MaxRetriesForOpen);
            try
            {
                initialSchema = await retryCtx.InvokeAsync<IDbMigrationResult?>(async (_, attempt) =>
                {
                    await Task.Delay(DelayForOpenAttempt(attempt), cancellationToken).ConfigureAwait(false);

                    var scope = await BeginMigrationScopeAsync(connection, false, cancellationToken).ConfigureAwait(false);
                    try
                    {
                        return await GetLastAppliedMigrationAsync(scope, cancellationToken).ConfigureAwait(false);
                    }
                    finally
                    {
                        // The read-only scope is disposed whether or not the read succeeds, before
                        // the retry context decides on another attempt.
                        if (scope is not null) await scope.DisposeAsync();
                    }

                }).ConfigureAwait(false);
            }
            finally
            {
                retryCtx?.Dispose();
            }

            if (IsUpToDate(connection, initialSchema, targetVersion)) return EmptyResultSet;
            LogRunStartingFrom(connection, initialSchema);
        }
        catch (Exception ex)
        {
            LogRunExclusiveRequiredWarning(ex);
        }

        // Begins migration scope.
        try
        {
            LogRunExclusiveStarting(connection);
            IDbMigrationScope scope;
            IDbMigrationResult? initialSchema;
            var retryCtx = AsyncRetryContext.Rent(MaxRetriesForOpen);
            try
            {
                (scope, initialSchema) = await retryCtx.InvokeAsync<(IDbMigrationScope, IDbMigrationResult?)>(async (_, attempt) =>
                {
                    await Task.Delay(DelayForOpenAttempt(attempt), cancellationToken).ConfigureAwait(false);

                    // As in Run, a scope whose version read fails is disposed before the exception
                    // goes back to the retry context.
                    var attemptScope = await BeginMigrationScopeAsync(connection, true, cancellationToken).ConfigureAwait(false);
                    try
                    {
                        return (attemptScope, await GetLastAppliedMigrationAsync(attemptScope, cancellationToken).ConfigureAwait(false));
                    }
                    catch
                    {
                        await attemptScope.DisposeAsync().WhenComplete();
                        throw;
                    }

                }).ConfigureAwait(false);
            }
            finally
            {
                retryCtx?.Dispose();
            }

            IReadOnlyList<IDbMigrationResult> ret;
            // Here disposal is explicit in finally, which covers the early return, a failed path
            // calculation and failures from ApplyMigrationsAsync.
            try
            {
                LogRunExclusiveStarted(connection, InitMigrationTask(scope));

                // The version is checked again under the write lock before any path is computed.
                if (IsUpToDate(connection, initialSchema, targetVersion)) return EmptyResultSet;

                var migrationPath = CalculateMigrationPath(initialSchema?.FinalVersion, targetVersion);
                LogRunStarted(connection, migrationPath);

                // Do the migration!
                ret = await ApplyMigrationsAsync(scope, migrationPath, cancellationToken).ConfigureAwait(false);

                // Release resources
                await scope.DisposeAsync(true, cancellationToken);
            }
            finally
            {
                if (scope is not null) await scope.DisposeAsync();
            }

            // As in Run, when the path applied nothing, the initially read schema is logged.
            var finalSchema = ret.LastOrDefault() ?? initialSchema;
            if (finalSchema is not null) LogRunCompleted(connection, finalSchema!);
            return ret;
        }
        catch (Exception ex)
        {
            LogRunFailed(connection, ex);
            if (ex is DbMigrationException) throw;
            throw DbMigrationException.Failure(this, connection, GetConnectionName(connection), ex);
        }
    }

    /// <summary>
    /// Explicit interface members cast the connection to TConnection; another connection type
    /// throws InvalidCastException before Run starts, so that exception isn't wrapped.
    /// </summary>
    IReadOnlyList<IDbMigrationResult> IDbMigrationManager.Run(IDbConnection db)
        => Run((TConnection)db);

    Task<IReadOnlyList<IDbMigrationResult>> IDbMigrationManager.RunAsync(DbConnection db, CancellationToken ct)
        => RunAsync((TConnection)db, ct);

    /// <summary>
    /// Throws when no migration is registered, so Run and RunAsync with Validate on fail instead of
    /// returning an empty result. Otherwise it tries a path to the target from every registered
    /// final version. The target itself is skipped, since CalculateMigrationPath always adds at
    /// least one step and would look for a migration starting at the target. The null starting
    /// version isn't among those checked.
    /// </summary>
    private void ValidatePaths()
    {
        if (TargetVersion is not { } target) throw new DbMigrationManagerException(this, "Nessuna migrazione definita.", default);

        // Ensure we can reach target version from all versions.
        var versions = _migrations.Keys.Select(m => m.FinalVersion).OrderBy(v => v);
        foreach (var version in versions)
        {
            if (version == target) continue;
            CalculateMigrationPath(version, target);
        }
    }

    /// <summary>Calcola il percorso di migrazione da una migrazione a quella successiva, fino a quella finale.</summary>
    private IReadOnlyList<IDbMigration> CalculateMigrationPath(int? initialVersion, int finalVersion)
    {
        // Greedy walk: from the current step it picks, among keys starting there, the one with the
        // highest final version, appends all its migrations and moves on. It stops once the last
        // migration added ends exactly at finalVersion. For example, keys null→1, 1→2, 1→3 and 3→4
        // from null to 4 give null→1, 1→3, 3→4.
        var ret = new List<IDbMigration>(_migrations.Count);

        // Find migration path between initialVersion -> targetVersion
        for (var step = initialVersion; ret.LastOrDefault()?.FinalVersion != finalVersion;)
        {
            // Within avaiable migrations, find one that matches an unreacher version.
            var migrationId = _migrations.Keys.Cast<MigrationId?>()
                .Where(m => m is { } && m.Value.InitialVersion == step)
                .MaxBy(m => m?.FinalVersion);

            // migrationId is null when no key starts at step; the cast to a nullable key above
            // makes MaxBy return null instead of throwing on an empty set of structs.
            if (migrationId is not { } v) throw DbMigrationManagerException.MissingMigrationPath(this, initialVersion, ((IDbMigrationManager)this).Migrations, finalVersion);
            // step advances to the chosen key's final version, which becomes the initial version
            // looked up next.
            step = v.FinalVersion;

            // Use the most advanced migration.
            ret.AddRange(_migrations[v].Select(m => (IDbMigration)m));
        }

        return ret;
    }

    /// <summary>Verifica se lo schema iniziale soddisfa direttamente tutti i requisiti.</summary>
    /// <returns>True se lo schema iniziale si trova alla <see cref="TargetVersion"/> o ad una versione superiore.</returns>
    private bool IsUpToDate(TConnection connection, IDbMigrationResult? initialSchema, int targetVersion)
    {
        // With target 5, stored version 5 returns true. Version 6 returns true only with
        // AllowBeyondTargetVersion and otherwise throws RemoteTooRecent. Version 4 or no record
        // returns false. A true result also logs the run as completed.
        if (initialSchema?.FinalVersion is int initialVersion && initialVersion >= targetVersion)
        {
            if (initialVersion > targetVersion && !AllowBeyondTargetVersion) throw DbMigrationException.RemoteTooRecent(this, GetConnectionName(connection), initialSchema, targetVersion);
            LogRunCompleted(connection, initialSchema);
            return true;
        }

        return false;
    }

    /// <summary>Genera un nuovo id per la migrazione in atto; restituendo quest'ultimo.</summary>
    private string InitMigrationTask(IDbMigrationScope scope)
    {
        // The id is the first five characters of a new GUID's text, all hex digits; it's stored on
        // the scope, where ApplyMigrations requires it, and returned for logging.
        string transactionId = Guid.NewGuid().ToString()[..5];
        scope.TaskId = transactionId;
        return transactionId;
    }

    /// <summary>Crea una nuova migrazione verso la versione <see cref="TargetVersion"/> per il database specificato.</summary>
    private DbMigrationResult CreateMigrationRecord(DbConnection connection, IDbMigrationDefinition migration)
        => new DbMigrationResult(connection, migration.InitialVersion, migration.FinalVersion, DateTime.UtcNow, migration.GetActorString());

    /// <summary>
    /// Returns null and leaves LastSavepoint untouched when partial commits are disabled or the
    /// transaction can't create savepoints. Otherwise it stores a newly generated name in
    /// LastSavepoint and returns what Variable.Exchange yields, for the caller to release.
    /// </summary>
    private string? SetSavePoint(PartialCommitScope commitScope)
    {
        // Supporto al SAVEPOINT
        if (!PartialCommits || !commitScope.Transaction.SupportsSavepoints) return null;

        // Generazione SAVEPOINT intermedio
        return Variable.Exchange(ref commitScope.LastSavepoint, commitScope.GenerateSavepointName());
    }


    #endregion
    #region Logging

    /// <summary>
    /// Messages in these helpers are built by string interpolation, so the connection name is
    /// computed even when the log level is disabled.
    /// </summary>
    private void LogRunStarting(TConnection connection)
        => Logger.LogDebug($"Preparazione alla migrazione dello schema per {GetConnectionName(connection)}");

    private void LogRunStartingFrom(TConnection connection, IDbMigrationResult? currentSchema)
        => Logger.LogDebug(currentSchema is null
            ? $"Nessuna migrazione attualmente applicata a {GetConnectionName(connection)}"
            : $"Versione schema iniziale per {GetConnectionName(connection)}: {currentSchema}");

    /// <summary>
    /// Logged when the non-exclusive phase fails; the exception itself appears only at trace level.
    /// </summary>
    private void LogRunExclusiveRequiredWarning(Exception ex)
    {
        Logger.LogWarning("Necessario passare alla modalità ESCLUSIVA per verificare la versione iniziale dello schema");
        Logger.LogTrace(ex, "Eccezione sollevata da BeginMigrationScope/Async con writeLock: false");
    }

    private void LogRunExclusiveStarting(TConnection connection)
        => Logger.LogTrace($"Richiesta dell'accesso transazionale esclusivo a {GetConnectionName(connection)}");

    private void LogRunExclusiveStarted(TConnection connection, string transactionId)
        => Logger.LogTrace($"Acquisito l'accesso transazionale esclusivo con ID `{transactionId}` su {GetConnectionName(connection)}");

    private void LogRunStarted(TConnection connection, IReadOnlyCollection<IDbMigrationDefinition> migrationPath)
    {
        // Nothing is logged for an empty path.
        if (migrationPath.Count > 0) Logger.LogInformation($"Migrazione {migrationPath.ToPathString()} iniziata per {GetConnectionName(connection)}");
    }

    private void LogRunCompleted(TConnection connection, IDbMigrationResult finalSchema)
        => Logger.LogInformation($"Schema aggiornato: {finalSchema.FinalVersion} ({finalSchema.CompletedAt}), {GetConnectionName(connection)}.");

    private void LogRunFailed(TConnection connection, Exception ex)
    {
        // A DbMigrationException naming the failed migration is logged with its inner exception,
        // the cause raised inside the migration; other exceptions are logged whole.
        if (ex is DbMigrationException { Migration: { } failedMigration })
            Logger.LogCritical(ex.InnerException, $"Migrazione fallita: {failedMigration} su {GetConnectionName(connection)}.");
        else
            Logger.LogCritical(ex, $"Errore durante la migrazione dello schema di {GetConnectionName(connection)}.");
    }

    private void LogApplyBegin(TConnection connection, IDbMigrationResult record)
        => Logger.LogInformation($"Migrazione iniziata: {record}, {GetConnectionName(connection)}");

    private void LogApplyComplete(TConnection connection, IDbMigrationResult record)
        => Logger.LogDebug($"Migrazione applicata: {record}, {GetConnectionName(connection)}");

    private void LogApplyCheckpoint(TConnection connection, PartialCommitScope commitScope)
    {
        // Uses a message template with named placeholders, unlike the other helpers, and omits the
        // name when no savepoint was recorded.
        if (commitScope.LastSavepoint?.Length > 0)
            Logger.LogDebug("Commit parziale `{lastSavepoint}` per {dataSource}", commitScope.LastSavepoint, GetConnectionName(connection));
        else
            Logger.LogDebug("Commit parziale per {dataSource}", GetConnectionName(connection));
    }

    private void LogRollbackFailed(TConnection connection, Exception ex)
        => Logger.LogCritical(ex, $"Rollback parziale non riuscito per {GetConnectionName(connection)}.");

    #endregion
}
