/*
 * Base type for migrations accepted by EvoDatabaseMigrator's typed overloads.
 */
using PelteVia.Data;
using PelteVia.Data.Firebird.Migration;

namespace EvoWorkhorse.Abstractions.Data.Migrations;

public abstract class EvoDatabaseMigration : FbMigration;
