using Microsoft.Extensions.Logging;
using FirebirdSql.Data.FirebirdClient;

namespace PelteVia.Data.Firebird.Migration {
    public abstract partial class FbMigration {
        private partial class FbMigrationContext {
            private FbMigrationContext(in DbCommandScopeOptions options) : this(new FbMigrationContextScope(in options)) {
            }

            private FbMigrationContext(FbMigrationContextScope scope) : base(scope) {
                Scope = scope;
            }

            /// <summary>
            /// The scope that creates the context's commands in the migration's transaction.
            /// </summary>
            private FbMigrationContextScope Scope { get; }
        }
    }

    public partial class FbMigrationManager {
        /// <param name="tableName">The table of the migration history.</param>
        /// <param name="log">Where the migrations are logged.</param>
        public FbMigrationManager(string tableName, ILogger? log = null) : base(tableName, log) {
        }
    }
}
