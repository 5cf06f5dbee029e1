using System.Data.Common;
using System.Linq;
using PelteVia.Data.Internals;

namespace PelteVia.Data;

internal static class DbCommandDefinitionSqlBuilderExtensions
{
	/// <summary>
	/// Builds the command text and collects the parameters the builder registered. Parameters added
	/// through context.Param end up in the array, in the order they were registered.
	/// </summary>
	public static string Invoke<TParameter>(this DbCommandDefinitionSqlBuilder<TParameter> builder, out TParameter[] parameters)
		where TParameter : DbParameter
	{
		// instantiate a context into which configure DbCommand
		var context = new DbCommandDefinitionContext<TParameter>();

		// invoke builder
		var fs = builder.Invoke(context);

		// extract built parameters
		parameters = context.Parameters.ToArray();

		/* Format query using special formatter that gets parameter names and put
		* them into command text in place of formatted argument
		* ---
		* "SELECT 23 FROM foobar WHERE fizzbuzz = {param_fizzbuzz}" */
		var cmdText = string.Format(DbCommandDefinitionFormatter.Instance, fs.Format, fs.GetArguments());

		// Any non-parameter argument is inlined as text, so only DbParameter arguments become
		// bound values.
		return cmdText;
	}
}
