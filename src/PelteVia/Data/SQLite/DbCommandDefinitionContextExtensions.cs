using Microsoft.Data.Sqlite;
using System;
using System.Linq;
using PelteVia.Data;

namespace PelteVia.Data.SQLite;

/// <summary>Fornisce metodi di estensione per <see cref="DbCommandDefinitionContext{TParameter}"/>.</summary>
public static class DbCommandDefinitionContextExtensions
{
    /// <summary>Aggiunge un parametro con un nome specificato alla definizione del comando nel contesto specificato.</summary>
    /// <param name="context">Il <see cref="DbCommandDefinitionContext{TParameter}"/> a cui aggiungere il parametro con un <see cref="SqliteParameter"/>.</param>
    /// <param name="name">Il nome del parametro da creare; deve iniziare con <c>@</c> (che non è reso obbbligatorio e viene aggiunto automaticamente se mancante).</param>
    /// <param name="sqliteParamType">Un <see cref="SqliteType"/> per il tipo del parametro da creare.</param>
    /// <returns>Un <see cref="SqliteParameter"/> appena creato nel <paramref name="context"/>, oppure quello già definito con lo stesso nome,
    /// contenente il nome passato e di tipo SQLite specificato.</returns>
    public static SqliteParameter Param(this DbCommandDefinitionContext<SqliteParameter> context, string name, SqliteType sqliteParamType)
    {
        // Adds the prefix so that "id" and "@id" resolve to the same parameter and cannot be
        // defined twice.
        if (!name.StartsWith('@')) name = $"@{name}";
        // SingleOrDefault throws if the context already holds two parameters with this name, so
        // duplicates must be prevented upstream.
        SqliteParameter? p = context.Parameters.SingleOrDefault((p) => p.ParameterName == name);

        // A repeat request with the same name and type returns the existing parameter. The same
        // name with a different SqliteType throws instead of silently retyping it.
        return p == null
            ? context.Param(new SqliteParameter(name, sqliteParamType))
            : p.SqliteType != sqliteParamType
                ? throw new ArgumentException($"Il parametro `{p.ParameterName}` è già stato definito per questo comando (di tipo {p.SqliteType} anziché {sqliteParamType}).")
                : p;
    }
}
