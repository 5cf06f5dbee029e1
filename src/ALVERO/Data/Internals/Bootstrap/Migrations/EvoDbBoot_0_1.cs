using System.Collections.Generic;
using PelteVia.Data.Firebird;
using PelteVia.Data.Firebird.Migration;
using PelteVia.Data.Firebird.Security;
using FirebirdSql.Data.FirebirdClient;

#pragma warning disable EF1001

namespace ALVERO.Data.Internals.Bootstrap.Migrations;

/// <summary>
/// Creates the ALVERO$BOOT table that holds the boot identifier.
/// </summary>
internal class EvoDbBoot_0_1
        : EvoDatabaseBootMigration
{
    private const string Sql =
            """
            CREATE TABLE ALVERO$BOOT (
                v INTEGER NOT NULL,
                data CHAR(16) CHARACTER SET OCTETS NOT NULL,
                CONSTRAINT ALVERO$BOOT_PK PRIMARY KEY (v)
            );
            """;

    /// <summary>
    /// Left null, so this step applies to a database with no boot schema version yet.
    /// </summary>
    public override int? InitialVersion { get; }

    protected override IEnumerable<FbCommand> GetMigrationCommands(
            FbMigration.IFbMigrationContext context)
    {
        yield return context.CreateCommand(Sql);
        // Grants all permissions on ALVERO$BOOT so other users can read the boot row.
        yield return context.CreateCommand((string)new FbGrantSql(
                                                   FbTablePermission.All(
                                                           (FbIdentifier)"ALVERO$BOOT")));
    }

    public override int FinalVersion { get; } = 1;
}
