/*
 * Provides the Firebird-typed layer for building commands inside a command scope, either as plain
 * FbCommand or as FbSafeCommand, which pairs a command with a predicate over FbException. Select
 * variants always build two commands from one SQL text: the data query and a count query derived
 * by DbHelpers.DefaultSqlCount, both fed the same parameter collection. The Define methods build a
 * command once and return a Defined wrapper whose delegate writes positional values into the
 * captured parameter templates and hands back that same command on each call. All template-based
 * overloads end in the sealed override, which builds each template into an FbParameter before the
 * parameter-based overload creates the command and attaches them.
 */
using PelteVia.Linq;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using FirebirdSql.Data.FirebirdClient;
using PelteVia.Data.Internals;

namespace PelteVia.Data.Firebird;

public abstract class FbCommandScope : DbCommandScope<FbConnection, FbTransaction, FbCommand, FbParameterTemplate, FbDataReader, FbSelectCommand> {
    public FbCommandScope(in DbCommandScopeOptions options) : base(in options) { }

    protected FbCommand CreateCommand(string sql) => base.CreateCommand(sql);
    protected FbSelectCommand CreateSelectCommand(string sql) => base.CreateSelectCommand(sql);

    [Obsolete($"Preferire {nameof(DefineSelectCommand)}) a {nameof(CreateSelectCommand)}", DiagnosticId = "XDK2001")]
    protected override FbSelectCommand CreateSelectCommand(string sql, IEnumerable<FbParameterTemplate> parameters) {
        // Materialized once so that a lazy sequence is not enumerated separately by the data
        // command and the count command.
        IReadOnlyCollection<FbParameterTemplate> parameterCollection = parameters.AsCollection();
        FbCommand dataCommand = CreateCommand(sql, parameterCollection);
        FbCommand countCommand = CreateCommand(DbHelpers.DefaultSqlCount(sql), parameterCollection);

        return new FbSelectCommand(dataCommand, countCommand);
    }

    protected DbCommandScope.Defined<FbSafeCommand> DefineCommand(Predicate<FbException> safePredicate, string sql, params FbParameterTemplate[] parameters) {
        FbSafeCommand command = CreateCommand(safePredicate, sql, parameters);

        // The command is created here, outside the delegate, so every invocation returns the same
        // instance and overwrites the values left by the previous one.
        return new(values => {
            // Values are matched to templates by position only, so the counts must agree. For
            // example, two templates and three values throw instead of binding a partial set.
            if (values.Length != parameters.Length) { throw EDefinedParametersMismatch<FbSafeCommand>(parameters, values); }

            // Writes into the same template objects the command was created from, which are also
            // the array the caller passed in.
            for (int p = 0; p < values.Length; ++p) { parameters[p].Value = values[p]; }

            return command;
        });
    }

    protected DbCommandScope.Defined<FbSafeSelectCommand> DefineSelectCommand(Predicate<FbException> safePredicate, string sql, params FbParameterTemplate[] parameters) {
        FbSafeSelectCommand command = CreateSelectCommand(safePredicate, sql, parameters);

        return new(values => {
            if (values.Length != parameters.Length) { throw EDefinedParametersMismatch<FbSafeSelectCommand>(parameters, values); }

            for (int p = 0; p < values.Length; ++p) { parameters[p].Value = values[p]; }

            return command;
        });
    }

    protected DbCommandScope.Defined<FbSafeCommand> DefineCommand(Predicate<FbException> safePredicate, DbCommandDefinitionSqlBuilder<FbParameterTemplate> sqlBuilder) {
        // The builder returns the SQL text and hands back, through its out parameter, the
        // templates in the order the values will later be supplied.
        string sql = sqlBuilder.Invoke(out FbParameterTemplate[] parameters);

        return DefineCommand(safePredicate, sql, parameters);
    }
    protected DbCommandScope.Defined<FbSafeSelectCommand> DefineSelectCommand(Predicate<FbException> safePredicate, DbCommandDefinitionSqlBuilder<FbParameterTemplate> sqlBuilder) {
        string sql = sqlBuilder.Invoke(out FbParameterTemplate[] parameters);

        return DefineSelectCommand(safePredicate, sql, parameters);
    }

    [Obsolete($"Preferire {nameof(DefineCommand)} a {nameof(CreateCommand)}", DiagnosticId = "XDK2001")]
    protected sealed override FbCommand CreateCommand(string sql, IEnumerable<FbParameterTemplate> parameters) => CreateCommand(sql, parameters.Select(parameterTemplate => parameterTemplate.Build()));

    [Obsolete($"Preferire {nameof(DefineCommand)} a {nameof(CreateCommand)}", DiagnosticId = "XDK2001")]
    protected virtual FbCommand CreateCommand(string sql, IEnumerable<FbParameter> parameters) {
        // Calling base directly yields a command holding only the SQL and no parameters. The cast
        // chooses the template overload, and the explicit base call avoids re-entering the sealed
        // override above.
        FbCommand command = base.CreateCommand(sql, (IEnumerable<FbParameterTemplate>)Array.Empty<FbParameterTemplate>());

#pragma warning disable RS0030
        // Parameters.Add is on the banned-API analyzer's list (RS0030), so the warning is silenced
        // only around this loop.
        foreach (FbParameter parameter in parameters) { command.Parameters.Add(parameter); }
#pragma warning restore RS0030

        return command;
    }

    /// <summary>
    /// Without the cast, an FbParameter[] argument would bind to this params overload again and
    /// recurse forever. The same holds for the casts in the other params overloads.
    /// </summary>
    protected FbCommand CreateCommand(string sql, params FbParameter[] parameters) => CreateCommand(sql, (IEnumerable<FbParameter>)parameters);

    protected FbSafeCommand CreateCommand(Predicate<FbException> safePredicate, string sql) => CreateCommand(safePredicate, sql, Array.Empty<FbParameterTemplate>());

    [Obsolete($"Preferire {nameof(DefineCommand)} a {nameof(CreateCommand)}", DiagnosticId = "XDK2001")]
    protected virtual FbSafeCommand CreateCommand(Predicate<FbException> safePredicate, string sql, IEnumerable<FbParameterTemplate> parameters)
        => new(CreateCommand(sql, parameters), safePredicate);

    [Obsolete($"Preferire {nameof(DefineCommand)} a {nameof(CreateCommand)}", DiagnosticId = "XDK2001")]
    protected FbSafeCommand CreateCommand(Predicate<FbException> safePredicate, string sql, params FbParameterTemplate[] parameters) => CreateCommand(safePredicate, sql, (IEnumerable<FbParameterTemplate>)parameters);

    [Obsolete($"Preferire {nameof(DefineCommand)} a {nameof(CreateCommand)}", DiagnosticId = "XDK2001")]
    protected virtual FbSafeCommand CreateCommand(Predicate<FbException> safePredicate, string sql, IEnumerable<FbParameter> parameters)
        => new(CreateCommand(sql, parameters), safePredicate);

    [Obsolete($"Preferire {nameof(DefineCommand)} a {nameof(CreateCommand)}", DiagnosticId = "XDK2001")]
    protected FbSafeCommand CreateCommand(Predicate<FbException> safePredicate, string sql, params FbParameter[] parameters) => CreateCommand(safePredicate, sql, (IEnumerable<FbParameter>)parameters);

    protected FbSafeSelectCommand CreateSelectCommand(Predicate<FbException> safePredicate, string sql) => CreateSelectCommand(safePredicate, sql, Array.Empty<FbParameterTemplate>());

    [Obsolete($"Preferire {nameof(DefineCommand)} a {nameof(CreateCommand)}", DiagnosticId = "XDK2001")]
    protected virtual FbSafeSelectCommand CreateSelectCommand(Predicate<FbException> safePredicate, string sql, IEnumerable<FbParameterTemplate> parameters) {
        IReadOnlyCollection<FbParameterTemplate> parameterCollection = parameters.AsCollection();
        FbSafeCommand dataCommand = CreateCommand(safePredicate, sql, parameterCollection);
        // The count command gets the same predicate and templates as the data command, so both
        // report failures the same way and share parameter values.
        FbSafeCommand countCommand = CreateCommand(safePredicate, DbHelpers.DefaultSqlCount(sql), parameterCollection);

        return new FbSafeSelectCommand(dataCommand, countCommand);
    }

    [Obsolete($"Preferire {nameof(DefineCommand)} a {nameof(CreateCommand)}", DiagnosticId = "XDK2001")]
    protected FbSafeSelectCommand CreateSelectCommand(Predicate<FbException> safePredicate, string sql, params FbParameterTemplate[] parameters) => CreateSelectCommand(safePredicate, sql, (IEnumerable<FbParameterTemplate>)parameters);
}
