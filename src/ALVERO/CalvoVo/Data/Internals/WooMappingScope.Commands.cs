/*
 * Binds the shared mapping scope to WooCommerce. The base constructor receives the shop parameters
 * and the three Woo mapping tables. This constructor then builds the Woo list and map commands at
 * once, from three parameter templates, using the base class's generators.
 */
using FirebirdSql.Data.FirebirdClient;

using PelteVia.Data;
using PelteVia.Data.Firebird;

using ALVERO.CalvoVo.Data.Evo.Model;

namespace ALVERO.CalvoVo.Data.Internals;

/// <summary>
/// WooCommerce columns of the mapping tables: WOO_ID (product, category or tax rate id), WOO_IDV
/// (variation id, with the product id in WOO_ID) and WOO_CLASS (tax class).
/// </summary>
internal sealed partial class WooMappingScope
{
    private const string WooId = "WOO_ID";
    private const string WooClass = "WOO_CLASS";
    private const string WooIdV = "WOO_IDV";

    private readonly FbParameterTemplate _wooIdParam = new("@woo_id", FbDbType.Integer);
    private readonly FbParameterTemplate _wooIdVarParam = new("@woo_idv", FbDbType.Integer);
    private readonly FbParameterTemplate _wooClassParam = new("@woo_class", FbDbType.VarChar, 128);

    /// <summary>
    /// The base constructor runs first, so ID_ECOMMERCE is already bound and the premap commands
    /// exist before these commands are built.
    /// </summary>
    public WooMappingScope(EvoShopParameters shopParameters, in DbCommandScopeOptions options)
        : base(shopParameters, in options, WooDbConstants.MappedAliquoteTableName, WooDbConstants.MappedCategorieTableName, WooDbConstants.MappedArticoliTableName)
    {
        ListAliquoteMappingsCommand = CreateSelectAliquoteCommand(_wooIdParam);
        // A tax rate can be looked up either by shop id or by tax class. Both commands come from
        // the same generator, each given a different key template.
        ListAliquoteMappingsByClassCommand = CreateSelectAliquoteCommand(_wooClassParam);
        ListArticoliMappingsCommand = CreateSelectArticoliCommand(_wooIdParam);
        MapAliquotaCommand = CreateMapAliquotaCommand(_wooIdParam, _wooClassParam);
        MapCategoriaCommand = CreateMapCategoriaCommand(_wooIdParam);
        MapArticoloCommand = CreateMapArticoloCommand(_wooIdParam);
        // This uses the two-template overload of the article map generator. _wooIdVarParam is
        // passed only to this map command.
        MapVarianteArticoloCommand = CreateMapArticoloCommand(_wooIdParam, _wooIdVarParam);
    }

    private FbSelectCommand ListAliquoteMappingsCommand { get; }
    private FbSelectCommand ListAliquoteMappingsByClassCommand { get; }
    private FbSelectCommand ListArticoliMappingsCommand { get; }
    private FbCommand MapAliquotaCommand { get; }
    private FbCommand MapCategoriaCommand { get; }
    private FbCommand MapArticoloCommand { get; }
    private FbCommand MapVarianteArticoloCommand { get; }
}
