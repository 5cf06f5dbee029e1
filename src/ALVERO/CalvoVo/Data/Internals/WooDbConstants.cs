/*
 * Names of the Firebird mapping tables for tax rates, categories and products, used by the
 * WooCommerce migration.
 */
namespace ALVERO.CalvoVo.Data.Internals;

internal static class WooDbConstants
{
    public const string MappedAliquoteTableName = "ALVERO_E2C_IVA_WOO";
    public const string MappedCategorieTableName = "ALVERO_E2C_CAT_WOO";
    public const string MappedArticoliTableName = "ALVERO_E2C_AAA_WOO";
}
