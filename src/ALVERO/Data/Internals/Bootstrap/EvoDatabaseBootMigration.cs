/*
 * Shared base for the boot-table migrations that the boot migrator adds.
 */
using PelteVia.Data.Firebird.Migration;
using EvoWorkhorse.Abstractions.Data.Migrations;
using FirebirdSql.Data.FirebirdClient;

namespace ALVERO.Data.Internals.Bootstrap;

internal abstract class EvoDatabaseBootMigration
        : EvoDatabaseMigration;
