/*
 * Builds the Firebird commands that set up three mapping tables for products, categories and tax
 * rates, each extended with WooCommerce id columns. The commands come out in a fixed order: the
 * three tables, then reverse indexes on their Woo columns, then privilege grants on each table.
 * The indexes and grants name the tables from WooDbConstants, so they depend on the tables being
 * created first. The migration reports a final version of 2.
 */
using PelteVia.Data;
using PelteVia.Data.Firebird;
using PelteVia.Data.Firebird.Security;
using FirebirdSql.Data.FirebirdClient;

namespace ALVERO.CalvoVo.Data.Internals.Migrations;

internal class WooCommerceDb_Init : ALVERO.CalvoVo.Data.Evo.Migrations.CommerceDatabaseMigration
{
    /// <summary>
    /// Has neither a setter nor an initializer, so it is always null.
    /// </summary>
    public override int? InitialVersion { get;}

    /// <summary>
    /// This is an iterator, so each command is built only as the caller enumerates, and it comes
    /// out in the order of the yields.
    /// </summary>
    protected override IEnumerable<FbCommand> GetMigrationCommands (ICommerceMigrationContext context)
    {
        FbCommand
            createAaaMapping = context.CreateArticoliMappingTable(
                mappingTableName: WooDbConstants.MappedArticoliTableName,
                mappingTableOptions: aaaMappingTable =>
                {
                    // WooID is the WP_POSTS.ID column or something like that
                    aaaMappingTable.Columns.Add("WOO_ID"  + " INTEGER");
                    // WOO_IDV is the variation id - gathered from Woo system fields, like wc_product_attributes_lookup
                    aaaMappingTable.Columns.Add("WOO_IDV"  + " INTEGER");
                    // WOO_IDP is the parent id of the variation - gathered straight from the post itself if a variation
                    aaaMappingTable.Columns.Add("WOO_IDP"  + " INTEGER");
                });
        FbCommand createCatMapping = context.CreateCategorieMappingTable(mappingTableName: WooDbConstants.MappedCategorieTableName, catMappingTable =>
        {
            catMappingTable.Columns.Add($"WOO_ID"  + " INTEGER");
        });
        FbCommand createIvaMapping = context.CreateAliquoteMappingTable(mappingTableName: WooDbConstants.MappedAliquoteTableName, catMappingTable =>
        {
            catMappingTable.Columns.Add("WOO_ID" + " INTEGER");
            // Holds the tax class string that WooMappedRemoteTaxRate carries alongside the numeric
            // id.
            catMappingTable.Columns.Add("WOO_CLASS" + " VARCHAR(128)");
        });
        // The tables are yielded before the indexes and grants, because those later commands refer
        // to these tables by name.
        yield return createAaaMapping;
        yield return createCatMapping;
        yield return createIvaMapping;
        // One composite index over WOO_ID and WOO_IDV, so a product and its variation id are
        // looked up together.
        yield return context
            .CreateReverseIndex(mappingTableName: WooDbConstants.MappedArticoliTableName, columns: ["WOO_ID", "WOO_IDV"]);
        yield return context.CreateReverseIndex(mappingTableName: WooDbConstants.MappedCategorieTableName, columns: ["WOO_ID"]);
        yield return context.CreateReverseIndex(mappingTableName: WooDbConstants.MappedAliquoteTableName, columns: ["WOO_ID"]);
        // The tax table gets two separate indexes, so it can be searched by WOO_ID or by WOO_CLASS
        // on its own.
        yield return context.CreateReverseIndex(mappingTableName: WooDbConstants.MappedAliquoteTableName, columns: ["WOO_CLASS"]);
        // Grants select, insert, update, delete and references on one mapping table; the next two
        // commands repeat this for the other two tables.
        yield return context.CreateCommand((string)new FbGrantSql([new
            FbTablePermission(FbTablePrivileges.Select | FbTablePrivileges.Insert | FbTablePrivileges.Update | FbTablePrivileges.Delete | FbTablePrivileges.References, (FbIdentifier)WooDbConstants.MappedArticoliTableName)]));
        yield return context.CreateCommand((string)new FbGrantSql([new
            FbTablePermission(FbTablePrivileges.Select | FbTablePrivileges.Insert | FbTablePrivileges.Update | FbTablePrivileges.Delete | FbTablePrivileges.References, (FbIdentifier)WooDbConstants.MappedCategorieTableName)]));
        yield return context.CreateCommand((string)new FbGrantSql([new
            FbTablePermission(FbTablePrivileges.Select | FbTablePrivileges.Insert | FbTablePrivileges.Update | FbTablePrivileges.Delete | FbTablePrivileges.References, (FbIdentifier)WooDbConstants.MappedAliquoteTableName)]));
    }

    /// <summary>
    /// The version that results once these commands have run.
    /// </summary>
    public override int FinalVersion { get; } = 2;
}
