/*
 * Migration from version 1 to 2 that inserts the single boot row, with key 1 and a fresh 16-byte
 * UUID from GEN_UUID.
 */
using System.Collections.Generic;
using PelteVia.Data.Firebird.Migration;
using FirebirdSql.Data.FirebirdClient;

namespace ALVERO.Data.Internals.Bootstrap.Migrations;

internal class EvoDbBoot_1_2 : EvoDatabaseBootMigration
{
    private const string Sql =
            """
            INSERT INTO ALVERO$BOOT (V, DATA) VALUES(1, GEN_UUID());
            """;

    protected override IEnumerable<FbCommand> GetMigrationCommands(
            FbMigration.IFbMigrationContext context)
    {
        yield return context.CreateCommand(Sql);
    }

    /// <summary>
    /// Starting at 1 requires the table created by the 0→1 step.
    /// </summary>
    public override int? InitialVersion { get; } = 1;

    public override int FinalVersion { get; } = 2;
}
