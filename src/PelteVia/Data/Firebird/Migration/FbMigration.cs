/*
 * Provides a nested scope class for Firebird migrations. It derives from FbCommandScope and
 * re-declares its four command factories as public members, plain or error-filtered and non-query
 * or select. Each one passes its arguments unchanged to the base implementation, so migration code
 * can build commands through this scope.
 */
using PelteVia.Data.Migration;

using FirebirdSql.Data.FirebirdClient;

namespace PelteVia.Data.Firebird.Migration;

public abstract partial class FbMigration : BaseDbMigration<FbMigration.IFbMigrationContext, FbTransaction, FbCommand, FbParameterTemplate, FbDataReader>
{
	/// <summary>
	/// Each factory hides the base member of the same name and signature with `new`, so callers
	/// holding this type reach these public forwarders.
	/// </summary>
	private class FbMigrationContextScope : FbCommandScope
	{
		public FbMigrationContextScope(in DbCommandScopeOptions options) : base(in options)
		{
		}

		public new FbCommand CreateCommand(string sql, params FbParameterTemplate[] parameters) => base.CreateCommand(sql, parameters);

		public new FbSafeCommand CreateCommand(Predicate<FbException> safePredicate, string sql, params FbParameterTemplate[] parameters) => base.CreateCommand(safePredicate, sql, parameters);

		public new FbSelectCommand CreateSelectCommand(string sql, params FbParameterTemplate[] parameters) => base.CreateSelectCommand(sql, parameters);

		public new FbSafeSelectCommand CreateSelectCommand(Predicate<FbException> safePredicate, string sql, params FbParameterTemplate[] parameters) => base.CreateSelectCommand(safePredicate, sql, parameters);
	}
}
