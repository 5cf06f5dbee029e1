/*
 * Turns an FbAutoIncrement description into the pair of commands that create its sequence and
 * trigger, using the migration context to build each command; nothing here executes them.
 */
using PelteVia.Data.Firebird.Migration;
using FirebirdSql.Data.FirebirdClient;
using System.ComponentModel;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;

namespace PelteVia.Data.Firebird
{
  [EditorBrowsable(EditorBrowsableState.Never)]
	public static class FbMigrationContextExtensions
		{			
		public static FbAutoIncrementCommands CreateAutoIncrementCommands([NotNull] this FbMigration.IFbMigrationContext context, FbAutoIncrement options)
			{			
			var CreateSequenceCommand = context.CreateCommand(options.GetCreateSequenceSql());			
			var CreateTriggerCommand = context.CreateCommand(options.GetCreateTriggerSql());
			return new FbAutoIncrementCommands(CreateSequenceCommand, CreateTriggerCommand);
			}
		
		/// <summary>
		/// With a null sequence or trigger name, FbAutoIncrement falls back to the default names it
		/// derives from the table and column.
		/// </summary>
		public static FbAutoIncrementCommands CreateAutoIncrementCommands([NotNull] this FbMigration.IFbMigrationContext context, FbIdentifier tableName, FbIdentifier colName, [AllowNull] FbIdentifier? seqName = default, [AllowNull] FbIdentifier? trigName = default)
			{
			return CreateAutoIncrementCommands(context, new FbAutoIncrement(tableName, colName, seqName, trigName));			
			}

    }
  }
