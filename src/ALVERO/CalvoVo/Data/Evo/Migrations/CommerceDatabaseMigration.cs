/*
 * Provides the base for commerce database migrations on Firebird. A subclass writes its steps
 * against ICommerceMigrationContext, and the sealed override wraps the engine's Firebird migration
 * context in a CommerceMigrationContext before handing it on. The wrapper adds helpers that build
 * CREATE TABLE statements for mapping tables from MappingTableOptions, and descending indexes led
 * by ID_ECOMMERCE. Every other member of the wrapper forwards to the wrapped context. V1ToV2 holds
 * a step that adds the RM column to existing tables at the position the mapping table helpers give
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvoWorkhorse.Abstractions.Data.Migrations;
using PelteVia.Data;
using PelteVia.Data.Firebird;
using PelteVia.Data.Firebird.Migration;
using PelteVia.Data.Migration;
using FirebirdSql.Data.FirebirdClient;
using static ALVERO.CalvoVo.Data.Evo.Migrations.CommerceDatabaseMigration;

namespace ALVERO.CalvoVo.Data.Evo.Migrations
{
    public abstract class CommerceDatabaseMigration : EvoDatabaseMigration
    {
        /// <summary>
        /// Derived migrations implement this overload, so the mapping table and reverse index
        /// helpers sit next to the plain Firebird command methods.
        /// </summary>
        protected abstract IEnumerable<FbCommand> GetMigrationCommands(ICommerceMigrationContext context);

        /// <summary>
        /// Sealed so subclasses cannot skip the wrapping: each incoming context is wrapped in a new
        /// CommerceMigrationContext, and the commands come from the overload above.
        /// </summary>
        protected sealed override IEnumerable<FbCommand> GetMigrationCommands(FbMigration.IFbMigrationContext context)
        {
            CommerceMigrationContext wrapper = new CommerceMigrationContext(context);
            return GetMigrationCommands(wrapper);
        }

        /// <summary>
        /// Collects the column and constraint definitions of one mapping table. Columns and
        /// Constraints are mutable lists, so a caller can append to them before ToString turns them
        /// into SQL.
        /// </summary>
        protected record MappingTableOptions
        {
            /// <summary>
            /// Shared with CreateReverseIndex, which puts this column first in every index it
            /// builds.
            /// </summary>
            internal const string ColIdEcom = "ID_ECOMMERCE";

            private readonly string _tableName;
            public string TableName { get => _tableName; init => _tableName = value; }

            private readonly List<string> _cols;
            public List<string> Columns => _cols;

            private readonly List<string> _constr;
            public List<string> Constraints => _constr;

            /// <summary>
            /// Starts every mapping table with ID_ECOMMERCE, LASTUPD and RM, in that order, and
            /// with no constraints.
            /// </summary>
            public MappingTableOptions(string TableName)
            {
                _tableName = TableName;
                _cols = new()
                {
                    $"{ColIdEcom} INTEGER NOT NULL",
                    $"LASTUPD TIMESTAMP NOT NULL",
                    $"RM CHAR(1) DEFAULT 0 NOT NULL"
                };
                _constr = new();
            }

            /// <summary>
            /// Puts the local key column at the front, giving the order local column, ID_ECOMMERCE,
            /// LASTUPD, RM. It also makes the pair (ID_ECOMMERCE, local column) the primary key,
            /// named after the table.
            /// </summary>
            public MappingTableOptions(string tableName, string localColumn) : this(tableName)
            {
                Columns.Insert(0, $"{localColumn} INTEGER NOT NULL");
                Constraints.Insert(0, $"CONSTRAINT {TableName}_PK PRIMARY KEY ({ColIdEcom}, {localColumn})");
            }

            /// <summary>
            /// Yields only the table name; the column and constraint lists are not deconstructed.
            /// </summary>
            public void Deconstruct(out string TableName)
            {
                TableName = this.TableName;
            }

            /// <summary>
            /// Lists columns first, then constraints. For ("M", "ID_AAA") the result is CREATE
            /// TABLE M ( followed by ID_AAA INTEGER NOT NULL, ID_ECOMMERCE INTEGER NOT NULL,
            /// LASTUPD TIMESTAMP NOT NULL, RM CHAR(1) DEFAULT 0 NOT NULL and CONSTRAINT M_PK
            /// PRIMARY KEY (ID_ECOMMERCE, ID_AAA). Each of these is on its own indented line, and
            /// the closing parenthesis comes last.
            /// </summary>
            public override string ToString()
            {
                return $"CREATE TABLE {TableName} (\r\n    {string.Join(",\n    ", Columns.Concat(Constraints))}\r\n)";
            }
        }

        protected interface ICommerceMigrationContext : FbMigration.IFbMigrationContext
        {
            FbCommand CreateArticoliMappingTable(string mappingTableName, Action<MappingTableOptions> mappingTableOptions);

            FbCommand CreateCategorieMappingTable(string mappingTableName, Action<MappingTableOptions> mappingTableOptions);

            FbCommand CreateAliquoteMappingTable(string mappingTableName, Action<MappingTableOptions> mappingTableOptions);

            FbCommand CreateReverseIndex(string mappingTableName, params string[] columns);
        }

        /// <summary>
        /// Adapter around the engine's context. The three mapping table methods differ only in the
        /// local key column they pass to CreateMappingTable.
        /// </summary>
        private sealed class CommerceMigrationContext : ICommerceMigrationContext
        {
            private readonly FbMigration.IFbMigrationContext _context;

            public CommerceMigrationContext(FbMigration.IFbMigrationContext context)
            {
                _context = context;
            }

            public FbCommand CreateArticoliMappingTable(string tableName, Action<MappingTableOptions> configure)
                => CreateMappingTable(tableName, "ID_AAA", configure);

            public FbCommand CreateCategorieMappingTable(string tableName, Action<MappingTableOptions> configure)
                => CreateMappingTable(tableName, "ID_CAT", configure);

            public FbCommand CreateAliquoteMappingTable(string tableName, Action<MappingTableOptions> configure)
                => CreateMappingTable(tableName, "ID_IVA", configure);

            /// <summary>
            /// The SQL text is produced only after configure has run, so any columns or constraints
            /// the callback adds end up in the statement. Configure is invoked directly and must
            /// not be null.
            /// </summary>
            private FbCommand CreateMappingTable(string tableName, string localColumn, Action<MappingTableOptions> configure)
            {
                var options = new MappingTableOptions(tableName, localColumn);
                configure(options);
                return _context.CreateCommand(options.ToString());
            }

            /// <summary>
            /// The index name joins the column names with their underscores removed. For ("T",
            /// "ID_AAA") this gives T_IDAAA_IX on (ID_ECOMMERCE, ID_AAA). With no columns it gives
            /// T__IX on ID_ECOMMERCE alone. A name over Firebird's 31 characters is cut before its
            /// "_IX".
            /// </summary>
            public FbCommand CreateReverseIndex(string tableName, params string[] colNames)
            {
                string ixName = tableName + '_' + String.Join('_', colNames.Select(c => c.Replace("_", String.Empty)));
                ixName = ixName[..Math.Min(ixName.Length, 28)] + "_IX";
                string ixCols = String.Join(", ", colNames.Prepend(MappingTableOptions.ColIdEcom));
                // DESC makes Firebird store the index in descending key order.
                return _context.CreateCommand($"CREATE DESC INDEX {ixName} ON {tableName} ({ixCols})");
            }

            #region IFbMigrationContext implementation

            /// <summary>
            /// These explicit members pass straight through, so reading or setting the ownership
            /// flags acts on the wrapped context.
            /// </summary>
            bool IDbCommandScope.OwnsConnection { get => ((IDbCommandScope)_context).OwnsConnection; set => ((IDbCommandScope)_context).OwnsConnection = value; }

            bool IDbCommandScope.OwnsTransaction { get => ((IDbCommandScope)_context).OwnsTransaction; set => ((IDbCommandScope)_context).OwnsTransaction = value; }

            System.Data.IDbConnection IDbCommandScope.Connection => ((IDbCommandScope)_context).Connection;

            FirebirdSql.Data.FirebirdClient.FbTransaction FbMigration.IFbMigrationContext.Transaction => _context.Transaction;

            System.Data.IDbTransaction IDbCommandScope.Transaction => ((IDbCommandScope)_context).Transaction;

            FbCommand FbMigration.IFbMigrationContext.CreateCommand(string sql)
               => _context.CreateCommand(sql);

            FbCommand FbMigration.IFbMigrationContext.CreateCommand(string sql, params FbParameterTemplate[] parameters)
               => _context.CreateCommand(sql, parameters);

            FbSafeCommand FbMigration.IFbMigrationContext.CreateCommand(Predicate<FirebirdSql.Data.FirebirdClient.FbException> safePredicate, string sql, params FbParameterTemplate[] parameters)
               => _context.CreateCommand(safePredicate, sql, parameters);

            FbSelectCommand FbMigration.IFbMigrationContext.CreateSelectCommand(string sql)
               => _context.CreateSelectCommand(sql);

            FbSelectCommand FbMigration.IFbMigrationContext.CreateSelectCommand(string sql, params FbParameterTemplate[] parameters)
               => _context.CreateSelectCommand(sql, parameters);

            FbSafeSelectCommand FbMigration.IFbMigrationContext.CreateSelectCommand(Predicate<FirebirdSql.Data.FirebirdClient.FbException> safePredicate, string sql, params FbParameterTemplate[] parameters)
               => _context.CreateSelectCommand(safePredicate, sql, parameters);

            System.Data.Common.DbCommand IDbMigrationContext.CreateCommand(string sql, params System.Data.Common.DbParameter[] parameters)
               => ((IDbMigrationContext)_context).CreateCommand(sql, parameters);

            IDbSelectCommand IDbMigrationContext.CreateSelectCommand(string sql, params System.Data.Common.DbParameter[] parameters)
               => ((IDbMigrationContext)_context).CreateSelectCommand(sql, parameters);

            /// <summary>
            /// Disposing the wrapper disposes the wrapped context, whose connection and transaction
            /// the wrapper exposes as its own.
            /// </summary>
            void IDisposable.Dispose()
               => ((IDisposable)_context).Dispose();

            PelteVia.Threading.LibValueTask PelteVia.ILibAsyncDisposable.DisposeAsync()
               => ((PelteVia.ILibAsyncDisposable)_context).DisposeAsync();

            void IDbCommandScope.Dispose(bool commitTransaction)
               => ((IDbCommandScope)_context).Dispose(commitTransaction);

            PelteVia.Threading.LibValueTask IDbCommandScope.DisposeAsync(bool commitTransaction, System.Threading.CancellationToken cancellationToken)
               => ((IDbCommandScope)_context).DisposeAsync(commitTransaction, cancellationToken);

            #endregion
        }

        protected static class V1ToV2
        {
            /// <summary>
            /// An iterator: commands are created only as the caller enumerates, two per table in
            /// the given order. An empty table list yields none.
            /// </summary>
            public static IEnumerable<FbCommand> AddRmColumns(ICommerceMigrationContext context, params FbIdentifier[] tables)
            {
                foreach (var table in tables)
                {
                    // The column must exist before it can be moved, so this statement comes before
                    // the POSITION change for the same table.
                    yield return context.CreateCommand($"ALTER TABLE {table} ADD RM CHAR(1) CHARACTER SET ASCII DEFAULT 0 NOT NULL");
                    // Firebird counts positions from 1, so RM becomes the fourth column. This
                    // matches where MappingTableOptions with a local column places it: after the
                    // local column, ID_ECOMMERCE and LASTUPD.
                    yield return context.CreateCommand($"ALTER TABLE {table} ALTER COLUMN RM POSITION 4");
                }
            }
        }
    }
}
