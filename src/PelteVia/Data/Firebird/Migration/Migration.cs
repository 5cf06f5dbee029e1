/*
 * Adapts a generic migration framework to Firebird. FbMigration hands the base class a factory
 * that wraps each FbTransaction in a context. Every command that context creates comes from its
 * scope and is passed through RegisterStackTrace. Before each migration, FbMigrationManager opens
 * a short scope that closes the connection when disposed. In it the history table is created if
 * absent and, after a fresh creation, granted to PUBLIC. It then opens a transactional scope that
 * locks that table for read or write. Partial commits and rollbacks use Firebird's retaining
 * calls, so the same transaction carries on between steps.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using PelteVia.Data.Firebird.Migration.Internals;
using PelteVia.Data.Firebird.Security;
using PelteVia.Data.Migration;
using PelteVia.Data.Migration.Internals;
using PelteVia.Reusability;
using PelteVia.Threading;
using FirebirdSql.Data.FirebirdClient;

namespace PelteVia.Data.Firebird.Migration {
    public abstract partial class FbMigration : BaseDbMigration<FbMigration.IFbMigrationContext, FbTransaction, FbCommand, FbParameterTemplate, FbDataReader> {
        /// <summary>
        /// The base class receives FbMigrationContext.Create as the factory that turns a
        /// transaction into the context a migration runs against.
        /// </summary>
        protected FbMigration() : base(FbMigrationContext.Create) {
        }

        private partial class FbMigrationContext :
            BaseDbMigrationContext, IFbMigrationContext {
            public static FbMigrationContext Create(FbTransaction transaction) {
                // The command scope is begun on the given transaction with
                // DbTransactionScopeOwnership.Delegate. Its options are handed to the constructor
                // by reference.
                DbCommandScopeOptions scopeOptions = transaction.BeginScope(DbTransactionScopeOwnership.Delegate);
                return new FbMigrationContext(in scopeOptions);
            }

            /// <summary>
            /// The base class calls this override to build select commands. It takes the same Scope
            /// route and RegisterStackTrace wrapping as the public overloads below.
            /// </summary>
            protected override DbSelectCommand<FbCommand, FbDataReader> OnCreateSelectCommand(string sql,
                params FbParameterTemplate[] parameters) => 
                RegisterStackTrace(Scope.CreateSelectCommand(sql, parameters));

            /// <summary>
            /// The explicit implementation exposes the base Transaction to migrations through
            /// IFbMigrationContext, typed as FbTransaction.
            /// </summary>
            FbTransaction IFbMigrationContext.Transaction => Transaction;

            /// <summary>
            /// This hides the base overload and forwards an empty parameter array, so plain
            /// commands are built by the overload below.
            /// </summary>
            public new FbCommand CreateCommand(string sql) => CreateCommand(sql, []);
            public override FbCommand CreateCommand(string sql, params FbParameterTemplate[] parameters) => RegisterStackTrace(Scope.CreateCommand(sql, parameters));
            /// <summary>
            /// The FbException predicate goes to Scope together with the SQL and parameters. Scope
            /// builds the resulting FbSafeCommand.
            /// </summary>
            public new FbSafeCommand CreateCommand(Predicate<FbException> safePredicate, string sql, params FbParameterTemplate[] parameters) => RegisterStackTrace(Scope.CreateCommand(safePredicate, sql, parameters));
            /// <summary>
            /// This forwards with no parameters, so parameterless selects share the overload on the
            /// next line.
            /// </summary>
            public new FbSelectCommand CreateSelectCommand(string sql) => CreateSelectCommand(sql, []);
            public new FbSelectCommand CreateSelectCommand(string sql, params FbParameterTemplate[] parameters) => RegisterStackTrace(Scope.CreateSelectCommand(sql, parameters));
            public new FbSafeSelectCommand CreateSelectCommand(Predicate<FbException> safePredicate, string sql, params FbParameterTemplate[] parameters) => RegisterStackTrace(Scope.CreateSelectCommand(safePredicate, sql, parameters));
        }

        /// <summary>
        /// These are the members a migration sees: the Firebird transaction, plus command and
        /// select factories with or without parameters and an FbException predicate.
        /// </summary>
        public interface IFbMigrationContext : IDbMigrationContext {
            FbTransaction Transaction { get; }

            FbCommand CreateCommand(string sql);
            FbCommand CreateCommand(string sql, params FbParameterTemplate[] parameters);
            FbSafeCommand CreateCommand(Predicate<FbException> safePredicate, string sql, params FbParameterTemplate[] parameters);
            FbSelectCommand CreateSelectCommand(string sql);
            FbSelectCommand CreateSelectCommand(string sql, params FbParameterTemplate[] parameters);
            FbSafeSelectCommand CreateSelectCommand(Predicate<FbException> safePredicate, string sql, params FbParameterTemplate[] parameters);
        }
    }

    public partial class FbMigrationManager : BaseDbMigrationManager<FbConnection, FbMigration> {
        /// <summary>
        /// GetConnectionName reuses builders from this pool instead of allocating one per call.
        /// </summary>
        private static readonly ReusableObjectPool<FbConnectionStringBuilder> __csBuilderPool = new(_ => new FbConnectionStringBuilder());
        
        /// <summary>
        /// This works as a template. CreateTransactionOptions copies it for each migration scope,
        /// so the table lock added there never changes this instance.
        /// </summary>
        public FbTransactionOptions TransactionOptions { get; set; } = new();
        /// <summary>
        /// This is passed to TryGrantToPublic each time a migration scope is begun.
        /// </summary>
        public FbTablePrivileges PublicPrivileges { get; init; }
        /// <summary>
        /// The base class stores the name as a string; this property casts it to and from
        /// FbIdentifier.
        /// </summary>
        public new FbIdentifier TableName {
            get => (FbIdentifier)base.TableName;
            init => base.TableName = (string)value;
        }

        protected override IDbMigrationScope BeginMigrationScope(FbConnection connection, bool writeLock) {
            // Apriamo la connessione per la validazione dello schema
            DbCommandScopeOptions dataScopeOptions = connection.BeginScope(DbConnectionScopeFlags.CloseOnDispose);
            using(FbMigrationScope __tempDataMigrationScope = new FbMigrationScope(in dataScopeOptions, TableName)) {
                bool created = __tempDataMigrationScope.TryCreateTable();
                // Because & does not short-circuit, TryGrantToPublic runs even when the table
                // already existed. The exception is thrown only when the table was just created
                // and the grant failed.
                if(created & !__tempDataMigrationScope.TryGrantToPublic(PublicPrivileges))
                    throw new DbMigrationManagerException(this, $"Errore durante l'assegnazione dei privilegi per {TableName}: {PublicPrivileges:F}");
                __tempDataMigrationScope.Dispose(true);
            }


            // Apriamo una nuova transazione per la migrazione effettiva
            FbTransactionOptions transactionOptions = CreateTransactionOptions();
            // The migration table is locked for this transaction, with write when the caller needs
            // to change it and read otherwise; any behavior already configured for that table in
            // TransactionOptions is kept.
            transactionOptions.LockTables.TryGetValue(TableName, out var configuredBehavior);
            // Example: if TransactionOptions already holds LockRead for the table and writeLock is
            // true, the entry becomes LockRead | LockWrite. With no entry, TryGetValue yields the
            // enum's default and only LockWrite is ORed in.
            transactionOptions.LockTables[TableName] = configuredBehavior | (writeLock ? FbTransactionBehavior.LockWrite : FbTransactionBehavior.LockRead);
            // The second scope begins a transaction on the same connection with the merged
            // options. The returned FbMigrationScope wraps it.
            DbCommandScopeOptions scopeOptions = connection.BeginScope(transactionOptions);
            return new FbMigrationScope(in scopeOptions, TableName);
        }

        /// <summary>
        /// This mirrors BeginMigrationScope step for step. The table-creation and grant awaits use
        /// ConfigureAwait(false).
        /// </summary>
        protected override async Task<IDbMigrationScope> BeginMigrationScopeAsync(FbConnection connection, bool writeLock, 
            CancellationToken cancellationToken) {
            // Apriamo la connessione per la validazione dello schema
            DbCommandScopeOptions dataScopeOptions = await connection.BeginScopeAsync(DbConnectionScopeFlags.CloseOnDispose, cancellationToken);

            await using(FbMigrationScope __tempDataMigrationScope = new FbMigrationScope(in dataScopeOptions, TableName)) {
                bool created = await __tempDataMigrationScope.TryCreateTableAsync(cancellationToken).ConfigureAwait(false);
                if(created & !await __tempDataMigrationScope.TryGrantToPublicAsync(PublicPrivileges, cancellationToken).ConfigureAwait(false))
                    throw new DbMigrationManagerException(this, $"Errore durante l'assegnazione dei privilegi per {TableName}: {PublicPrivileges:F}");
                await __tempDataMigrationScope.DisposeAsync(true, cancellationToken);
            }

            // Apriamo una nuova transazione per la migrazione effettiva
            FbTransactionOptions transactionOptions = CreateTransactionOptions();
            // The lock-merging step here is the same as in the synchronous path.
            transactionOptions.LockTables.TryGetValue(TableName, out var configuredBehavior);
            transactionOptions.LockTables[TableName] = configuredBehavior | (writeLock ? FbTransactionBehavior.LockWrite : FbTransactionBehavior.LockRead);
            DbCommandScopeOptions scopeOptions = await connection.BeginScopeAsync(transactionOptions, cancellationToken: cancellationToken);
            return new FbMigrationScope(in scopeOptions, TableName);
        }

        /// <summary>
        /// The connection string is parsed into a pooled builder, and its URI form is returned as
        /// the connection's name. Disposing the ReusableObject releases the builder back to the
        /// pool.
        /// </summary>
        protected override string GetConnectionName(FbConnection connection) {
            using(ReusableObject<FbConnectionStringBuilder> csBuilder = __csBuilderPool.Acquire()) {
                // Assigning the whole string replaces whatever the pooled builder held from an
                // earlier call.
                csBuilder.Instance.ConnectionString = connection.ConnectionString;
                return csBuilder.Instance.GetUriRepresentation().ToString();
            }
        }

        /// <summary>
        /// CommitRetaining commits the work done so far and keeps the transaction context, so later
        /// steps of the run continue in it.
        /// </summary>
        protected override bool OnPartialCommit(PartialCommitScope commitScope) {
            ((FbTransaction)commitScope.Transaction).CommitRetaining();
            return true;
        }

        protected override async ValueTask<bool> OnPartialCommitAsync(PartialCommitScope commitScope, CancellationToken cancellationToken) {
            await ((FbTransaction)commitScope.Transaction).CommitRetainingAsync(cancellationToken).ConfigureAwait(false);
            return true;
        }

        /// <summary>
        /// RollbackRetaining undoes uncommitted work and keeps the same transaction context.
        /// </summary>
        protected override void OnRollback(PartialCommitScope commitScope) =>
            ((FbTransaction)commitScope.Transaction).RollbackRetaining();

        /// <summary>
        /// The Task returned by the client is wrapped in a ValueTask to match the override's
        /// signature.
        /// </summary>
        protected override ValueTask OnRollbackAsync(PartialCommitScope commitScope, CancellationToken cancellationToken) =>
            new(((FbTransaction)commitScope.Transaction).RollbackRetainingAsync(cancellationToken));

        /// <summary>
        /// Only these four settings are carried over from TransactionOptions. LockTables is copied
        /// into a new dictionary so each scope can add its own entry.
        /// </summary>
        private FbTransactionOptions CreateTransactionOptions() => new() {
            LockTables = new Dictionary<string, FbTransactionBehavior>(TransactionOptions.LockTables),
            TransactionBehavior = TransactionOptions.TransactionBehavior,
            WaitTimeout = TransactionOptions.WaitTimeout,
            SnapshotAtNumber = TransactionOptions.SnapshotAtNumber,
        };
    }
}
