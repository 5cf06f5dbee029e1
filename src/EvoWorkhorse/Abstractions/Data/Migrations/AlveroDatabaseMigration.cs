using PelteVia.Data.Firebird.Migration;

namespace EvoWorkhorse.Abstractions.Data.Migrations;

/// <summary>
/// Base type for migrations accepted by AlveroDatabaseMigrator.
/// </summary>
public abstract class AlveroDatabaseMigration : FbMigration;
