using FirebirdSql.Data.FirebirdClient;

using PelteVia.Data;
using PelteVia.Data.Firebird;

using ALVERO.CalvoVo.Data.Evo.Model;
using ALVERO.CalvoVo.Model.Remote;

namespace ALVERO.CalvoVo.Data.Evo.Sql;

/// <summary>
/// Scope over the mapping tables of one shop type (local id -> shop id), bound to one shop: every
/// command filters and writes ID_ECOMMERCE.
/// </summary>
public abstract partial class BaseEvoCommerceMappingScope
{
	private readonly FbParameterTemplate _idEcomParam = new("@id_ecommerce", FbDbType.Integer);
	private readonly FbParameterTemplate _idIvaParam = new("@id_iva", FbDbType.Integer);
	private readonly FbParameterTemplate _idCatParam = new("@id_cat", FbDbType.Integer);
	private readonly FbParameterTemplate _idAaaParam = new("@id_aaa", FbDbType.Integer);
	private readonly FbParameterTemplate _lastUpdParam = new("@lastUpd", FbDbType.TimeStamp);

	protected BaseEvoCommerceMappingScope(EvoShopParameters shopParameters, in DbCommandScopeOptions options,
		string mappedAliquoteTable, string mappedCategorieTable, string mappedArticoliTable)
		: base(in options)
	{
		_idEcomParam.Value = shopParameters.Id;
		MappedAliquoteTable = mappedAliquoteTable;
		MappedCategorieTable = mappedCategorieTable;
		MappedArticoliTable = mappedArticoliTable;

		PremapAliquotaCommand = CreatePremapCommand(mappedAliquoteTable, _idIvaParam);
		PremapCategoriaCommand = CreatePremapCommand(mappedCategorieTable, _idCatParam);
		PremapArticoloCommand = CreatePremapCommand(mappedArticoliTable, _idAaaParam);

		// The other commands are built on first use, after the subclass has set up its own
		// parameters.
		UnmapAliquotaCommand = new(MapUnmapAliquotaCommand);
		UnmapCategoriaCommand = new(MapUnmapCategoriaCommand);
		UnmapArticoloCommand = new(MapUnmapArticoloCommand);
		UnmapVarianteArticoloCommand = new(MapUnmapVarianteArticoloCommand);
		SelectMappedAliquotaCommand = new(() => CreateSelectAliquoteCommand(_idIvaParam));
		SelectMappedCategoriaCommand = new(() => CreateSelectCategorieCommand(_idCatParam));
		SelectMappedArticoloCommand = new(() => CreateSelectArticoliCommand(_idAaaParam));
		SelectOrphanedArticoliCommand = new(CreateSelectOrphanedArticoliCommand);
	}

	protected string MappedAliquoteTable { get; }
	protected string MappedCategorieTable { get; }
	protected string MappedArticoliTable { get; }

	/// <summary>
	/// Links the key with no shop id yet (or keeps the link), stamping the snapshot time; the single
	/// row read is the previous lastUpd.
	/// </summary>
	private FbSelectCommand PremapAliquotaCommand { get; }
	private FbSelectCommand PremapCategoriaCommand { get; }
	private FbSelectCommand PremapArticoloCommand { get; }

	protected Lazy<FbCommand> UnmapAliquotaCommand { get; }
	protected Lazy<FbCommand> UnmapCategoriaCommand { get; }
	protected Lazy<FbCommand> UnmapArticoloCommand { get; }
	protected Lazy<FbCommand> UnmapVarianteArticoloCommand { get; }

	protected Lazy<FbSelectCommand> SelectMappedAliquotaCommand { get; }
	protected Lazy<FbSelectCommand> SelectMappedCategoriaCommand { get; }
	protected Lazy<FbSelectCommand> SelectMappedArticoloCommand { get; }
	protected Lazy<FbSelectCommand> SelectOrphanedArticoliCommand { get; }

	private FbSelectCommand CreatePremapCommand(string tableName, FbParameterTemplate primaryColumn)
	{
		FbParameterTemplate[] columns = [];
		var sql = GenSqlMapScript(tableName, primaryColumn, ref columns);
		return CreateSelectCommand(sql, columns);
	}

	/// <summary>
	/// Null when the row holds no shop id.
	/// </summary>
	protected abstract ValueTask<IMappedRemoteAliquota?> OnGetMappedAliquotaAsync(MappedEntityReader mappedEntity, CancellationToken cancellationToken);
	protected abstract ValueTask<IMappedRemoteCategoria?> OnGetMappedCategoriaAsync(MappedEntityReader mappedEntity, CancellationToken cancellationToken);
	protected abstract ValueTask<IMappedRemoteArticolo?> OnGetMappedArticoloAsync(MappedEntityReader mappedEntity, CancellationToken cancellationToken);

	/// <summary>
	/// The local entities linked to a shop entity.
	/// </summary>
	protected internal abstract IAsyncEnumerable<IMappedRemoteAliquota> OnListAliquoteMappings(IRemoteAliquota remoteAliquota, CancellationToken cancellationToken);
	protected internal abstract IAsyncEnumerable<IMappedRemoteArticolo> OnListArticoliMappings(IRemoteArticolo remoteArticolo, CancellationToken cancellationToken);

	/// <summary>
	/// The key parameter is already bound; the override binds its shop columns and runs its map
	/// command.
	/// </summary>
	protected abstract Task OnMapAliquotaAsync(int evoId, IRemoteAliquota remoteAliquota, CancellationToken cancellationToken);
	protected abstract Task OnMapCategoriaAsync(int evoId, IRemoteCategoria remoteCategoria, CancellationToken cancellationToken);
	protected abstract Task OnMapArticoloAsync(int evoId, IRemoteArticolo remoteArticolo, CancellationToken cancellationToken);
	protected abstract Task OnMapVarianteArticoloAsync(int evoId, IRemoteVarianteArticolo remoteVariante, CancellationToken cancellationToken);
}
