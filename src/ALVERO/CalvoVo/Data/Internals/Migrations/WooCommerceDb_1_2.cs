/*
 * Upgrades the WooCommerce database schema from version 1 to version 2, using the commands that
 * V1ToV2.AddRmColumns builds for three named tables.
 */
using ALVERO.CalvoVo.Data.Evo.Migrations;
using FirebirdSql.Data.FirebirdClient;
using System.Collections.Generic;

namespace ALVERO.CalvoVo.Data.Internals.Migrations;

internal class WooCommerceDb_1_2 : CommerceDatabaseMigration
{
    #region overrides
    protected override IEnumerable<FbCommand> GetMigrationCommands(ICommerceMigrationContext context) =>
        V1ToV2.AddRmColumns(context, "ALVERO_E2C_IVA_WOO", "ALVERO_E2C_CAT_WOO", "ALVERO_E2C_AAA_WOO");

    /// <summary>
    /// The migration applies only from version 1.
    /// </summary>
    public override int? InitialVersion { get; } = 1;

    public override int FinalVersion { get; } = 2;
    #endregion
}
