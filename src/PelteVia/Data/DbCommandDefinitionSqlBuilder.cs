using System.Data.Common;
using System.Runtime.CompilerServices;

namespace PelteVia.Data;

/// <summary>
/// Delegates building a SQL clause for a database command generator.
/// </summary>
/// <typeparam name="TParameter">Parameter type depending on the underlying implementation type.</typeparam>
/// <param name="context">Handlers and additional useful informations.</param>
public delegate FormattableString DbCommandDefinitionSqlBuilder<TParameter>(DbCommandDefinitionContext<TParameter> context)
    where TParameter : DbParameter;
