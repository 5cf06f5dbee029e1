/*
 * Keeps per-shop mapping rows for aliquote, categorie, articoli and varianti in Firebird tables,
 * keyed by an e-commerce id plus the entity id. Each entry point first writes the entity id into a
 * shared parameter template, then calls an overridable hook or a prepared command that reads that
 * template, so the assignment must come before execution. The generated SQL upserts rows stamped
 * with the snapshot time and rm = 0, soft-deletes them by setting rm = 1, and selects them by key.
 * Pre-map checks compare a stored timestamp with SnapshotTimestamp, which must be set before they
 * run.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using CancellationToken = System.Threading.CancellationToken;
using ValueTask = System.Threading.Tasks.ValueTask;
using Task = System.Threading.Tasks.Task;

using FirebirdSql.Data.FirebirdClient;

using PelteVia.Data;
using PelteVia.Data.Firebird;
using PelteVia.Threading;
using PelteVia.Linq;

using ALVERO.CalvoVo.Model;
using ALVERO.CalvoVo.Model.Remote;

namespace ALVERO.CalvoVo.Data.Evo.Sql;

public abstract partial class BaseEvoCommerceMappingScope : FbCommandScope
{
	/// <summary>
	/// Shared by every instance and appended last to every map script, so each upsert writes rm = 0
	/// and revives a row that an unmap had flagged.
	/// </summary>
	private static readonly FbParameterTemplate s_rmParam = new("@rm", FbDbType.Char) { Value = 0 };
	
	/// <summary>
	/// Backed by the last-update parameter, so the value set here is also what map scripts write
	/// into the row.
	/// </summary>
	internal DateTimeOffset SnapshotTimestamp {
		// Throws if nothing has been assigned yet. Going through DateTime drops the offset, and
		// the implicit conversion back applies the local offset unless the stored Kind is Utc.
		private get => (DateTimeOffset)(DateTime)(_lastUpdParam.Value ?? throw new InvalidOperationException());
		set => _lastUpdParam.Value = value.DateTime;
	}

	protected virtual Task OnUnmapAliquotaAsync(int evoId, CancellationToken cancellationToken)
		=> UnmapAliquotaCommand.Value.ExecuteNonQueryAsync(cancellationToken);
	protected virtual Task OnUnmapCategoriaAsync(int evoId, CancellationToken cancellationToken)
		=> UnmapCategoriaCommand.Value.ExecuteNonQueryAsync(cancellationToken);
	protected virtual Task OnUnmapArticoloAsync(int evoId, CancellationToken cancellationToken)
		=> UnmapArticoloCommand.Value.ExecuteNonQueryAsync(cancellationToken);
	protected virtual Task OnUnmapVarianteArticoloAsync(int evoId, CancellationToken cancellationToken)
		=> UnmapVarianteArticoloCommand.Value.ExecuteNonQueryAsync(cancellationToken);

	
	/// <summary>
	/// The stored timestamp in the first column is compared with the snapshot. For example, a
	/// stored 09:00 with a snapshot of 10:00 gives true, a stored 11:00 gives false, and a NULL
	/// stored value also gives true.
	/// </summary>
	internal async ValueTask<bool> TryPreMapAliquotaAsync(IAliquota aliquota, CancellationToken cancellationToken)
	{
		_idIvaParam.Value = aliquota.Id;
		var dbLastUpd = await PremapAliquotaCommand.SingleAsync(SelectTimestamp, cancellationToken).ConfigureAwait(false);
		return !dbLastUpd.HasValue || dbLastUpd <= SnapshotTimestamp;
	}

	internal async ValueTask<bool> TryPreMapCategoriaAsync(ICategoria categoria, CancellationToken cancellationToken)
	{
		_idCatParam.Value = categoria.Id;
		var dbLastUpd = await PremapCategoriaCommand.SingleAsync(SelectTimestamp, cancellationToken).ConfigureAwait(false);
		return !dbLastUpd.HasValue || dbLastUpd <= SnapshotTimestamp;
	}

	internal async ValueTask<bool> TryPreMapArticoloAsync(IArticolo articolo, CancellationToken cancellationToken)
	{
		_idAaaParam.Value = articolo.Id;
		var dbLastUpd = await PremapArticoloCommand.SingleAsync(SelectTimestamp, cancellationToken).ConfigureAwait(false);
		return !dbLastUpd.HasValue || dbLastUpd <= SnapshotTimestamp;
	}

	/// <summary>
	/// Setting the key before the hook runs lets any command that the override executes see the
	/// current id.
	/// </summary>
	internal Task MapAliquotaAsync(int evoId, IRemoteAliquota remoteAliquota, CancellationToken cancellationToken)
	{
		_idIvaParam.Value = evoId;
		return OnMapAliquotaAsync(evoId, remoteAliquota, cancellationToken);
	}

	internal Task MapCategoriaAsync(int evoId, IRemoteCategoria remoteCategoria, CancellationToken cancellationToken)
	{
		_idCatParam.Value = evoId;
		return OnMapCategoriaAsync(evoId, remoteCategoria, cancellationToken);
	}

	internal Task MapArticoloAsync(int evoId, IRemoteArticolo remoteArticolo, CancellationToken cancellationToken)
	{
		_idAaaParam.Value = evoId;
		return OnMapArticoloAsync(evoId, remoteArticolo, cancellationToken);
	}
	
	/// <summary>
	/// Variants share the articolo key template and, on unmap, the articoli mapping table.
	/// </summary>
	internal Task MapVarianteArticoloAsync(int evoId, IRemoteVarianteArticolo remoteVariante, CancellationToken cancellationToken)
	{
		_idAaaParam.Value = evoId;
		return OnMapVarianteArticoloAsync(evoId, remoteVariante, cancellationToken);
	}

	/// <summary>
	/// The row is turned into a MappedEntityReader carrying the caller's id and the row's lastUpd,
	/// and the override builds the result from it while the reader is still on that row.
	/// </summary>
	internal Task<IMappedRemoteAliquota> GetMappedAliquotaAsync(int evoIvaId, CancellationToken cancellationToken)
	{
		_idIvaParam.Value = evoIvaId;

		return SelectMappedAliquotaCommand.Value.SingleAsync(async (reader, ct) =>
		{
			var mapped = await MappedEntityReader.ParseAsync(reader, evoIvaId, ct);
			return await OnGetMappedAliquotaAsync(mapped, ct).ConfigureAwait(false);
		}, cancellationToken);
	}

	internal Task<IMappedRemoteCategoria> GetMappedCategoriaAsync(int evoCatId, CancellationToken cancellationToken)
	{
		_idCatParam.Value = evoCatId;

		return SelectMappedCategoriaCommand.Value.SingleAsync(async (reader, ct) =>
		{
			var mapped = await MappedEntityReader.ParseAsync(reader, evoCatId, ct);
			return await OnGetMappedCategoriaAsync(mapped, ct).ConfigureAwait(false);
		}, cancellationToken);
	}

	internal Task<IMappedRemoteArticolo> GetMappedArticoloAsync(int evoAaaId, CancellationToken cancellationToken)
	{
		_idAaaParam.Value = evoAaaId;

		return SelectMappedArticoloCommand.Value.SingleAsync(async (reader, ct) =>
		{
			var mapped = await MappedEntityReader.ParseAsync(reader, evoAaaId, ct);
			return await OnGetMappedArticoloAsync(mapped, ct).ConfigureAwait(false);
		}, cancellationToken);
	}

	internal Task<IMappedRemoteArticolo> GetOrphanedArticoloAsync(int evoAaaId, CancellationToken cancellationToken)
	{
		_idAaaParam.Value = evoAaaId;

		return SelectOrphanedArticoliCommand.Value.SingleAsync(async (reader, ct) =>
		{
			var mapped = await MappedEntityReader.ParseAsync(reader, evoAaaId, ct);
			return await OnGetMappedArticoloAsync(mapped, ct).ConfigureAwait(false);
		}, cancellationToken);
	}

	internal IAsyncEnumerable<IMappedRemoteArticolo> ListOrphanedArticoliAsync(CancellationToken cancellationToken)
	{
		// A negative id turns on the "@id_aaa < 0" branch of the orphan query, so every orphaned
		// row for the shop is returned.
		_idAaaParam.Value = -1;
		
		return SelectOrphanedArticoliCommand.Value.SelectAsync(async (reader, ct) => {
			// Each row carries its own id, so it is read from id_aaa instead of being taken from
			// the parameter.
			var evoId = await reader.GetFieldValueAsync<int>("id_aaa", cancellationToken).ConfigureAwait(false);
			var mapped = await MappedEntityReader.ParseAsync(reader, evoId, ct);
			return await OnGetMappedArticoloAsync(mapped, ct).ConfigureAwait(false);
		}, cancellationToken);
	}

	/// <summary>
	/// By default the hook runs the unmap command, which sets rm = 1 on rows that match the
	/// e-commerce id and this key.
	/// </summary>
	internal Task UnmapAliquotaAsync(int evoId, CancellationToken cancellationToken)
	{
		_idIvaParam.Value = evoId;
		return OnUnmapAliquotaAsync(evoId, cancellationToken);
	}

	internal Task UnmapCategoriaAsync(int evoId, CancellationToken cancellationToken)
	{
		_idCatParam.Value = evoId;
		return OnUnmapCategoriaAsync(evoId, cancellationToken);
	}

	internal Task UnmapArticoloAsync(int evoId, CancellationToken cancellationToken)
	{
		_idAaaParam.Value = evoId;
		return OnUnmapArticoloAsync(evoId, cancellationToken);
	}

	/// <summary>
	/// The array is rewritten by reference, so the command is created with the full parameter list
	/// in the same order as the generated SQL.
	/// </summary>
	protected FbCommand CreateMapAliquotaCommand(params FbParameterTemplate[] parameters)
	{
		var sql = GenSqlMapScript(MappedAliquoteTable, _idIvaParam, ref parameters);
		return CreateCommand(sql, parameters);
	}

	protected FbCommand CreateMapCategoriaCommand(params FbParameterTemplate[] parameters)
	{
		var sql = GenSqlMapScript(MappedCategorieTable, _idCatParam, ref parameters);
		return CreateCommand(sql, parameters);
	}

	protected FbCommand CreateMapArticoloCommand(params FbParameterTemplate[] parameters)
	{
		var sql = GenSqlMapScript(MappedArticoliTable, _idAaaParam, ref parameters);
		return CreateCommand(sql, parameters);
	}

	protected FbCommand CreateUnmapAliquotaCommand(params FbParameterTemplate[] parameters)
	{
		var sql = GenSqlUnmapScript(MappedAliquoteTable, _idIvaParam, ref parameters);
		return CreateCommand(sql, parameters);
	}

	protected FbCommand CreateUnmapCategoriaCommand(params FbParameterTemplate[] parameters)
	{
		var sql = GenSqlUnmapScript(MappedCategorieTable, _idCatParam, ref parameters);
		return CreateCommand(sql, parameters);
	}

	protected FbCommand CreateUnmapArticoloCommand(params FbParameterTemplate[] parameters)
	{
		var sql = GenSqlUnmapScript(MappedArticoliTable, _idAaaParam, ref parameters);
		return CreateCommand(sql, parameters);
	}

	/// <summary>
	/// Builds the same statement as the articolo unmap: same table, same key template.
	/// </summary>
	protected FbCommand CreateUnmapVarianteArticoloCommand(params FbParameterTemplate[] parameters)
	{
		var sql = GenSqlUnmapScript(MappedArticoliTable, _idAaaParam, ref parameters);
		return CreateCommand(sql, parameters);
	}

	/// <summary>
	/// On return, primaryColumns also holds the prepended e-commerce id template, so it matches the
	/// WHERE clause.
	/// </summary>
	protected FbSelectCommand CreateSelectAliquoteCommand(params FbParameterTemplate[] primaryColumns)
	{
		var sql = GenSqlSelectScript(MappedAliquoteTable, ref primaryColumns);
		return CreateSelectCommand(sql, primaryColumns);
	}

	protected FbSelectCommand CreateSelectCategorieCommand(params FbParameterTemplate[] primaryColumns)
	{
		var sql = GenSqlSelectScript(MappedCategorieTable, ref primaryColumns);
		return CreateSelectCommand(sql, primaryColumns);
	}

	protected FbSelectCommand CreateSelectArticoliCommand(params FbParameterTemplate[] primaryColumns)
	{
		var sql = GenSqlSelectScript(MappedArticoliTable, ref primaryColumns);
		return CreateSelectCommand(sql, primaryColumns);
	}

	/// <summary>
	/// Column 0 is the only value the pre-map commands are read for, and a NULL there becomes an
	/// empty result instead of an exception.
	/// </summary>
	private static async ValueTask<DateTimeOffset?> SelectTimestamp(FbDataReader reader, CancellationToken cancellationToken)
	{
		var dbDateTime = await reader.GetNullableFieldValueAsync<DateTime?>(0, cancellationToken).ConfigureAwait(false);
		return dbDateTime.HasValue ? (DateTimeOffset?)dbDateTime.Value : new DateTimeOffset?();
	}

	private string GenSqlMapScript(string tableName, FbParameterTemplate primaryColumn, ref FbParameterTemplate[] columns)
	{
		FbParameterTemplate[] scriptColumn = [_idEcomParam, primaryColumn];
		columns = [.. scriptColumn .Concat(columns) .Append(_lastUpdParam) .Append(s_rmParam)];
		
		var sql = $"UPDATE OR INSERT INTO {tableName} " +
		          $"({string.Join(", ", columns.Select(static c => c.ParameterName.TrimStart('@')))})\r\n   " +
		          $"VALUES ({string.Join(", ", columns.Select(static c => c.ParameterName))})\r\n   " +
		          $"MATCHING ({string.Join(", ", scriptColumn.Select(static c => c.ParameterName.TrimStart('@')))})\r\n   " +
		          $"RETURNING OLD.lastUpd ";

		return sql;
	}

	/// <summary>
	/// Any extra templates are ANDed into the WHERE clause after the e-commerce id and the key,
	/// which narrows the set of rows flagged with rm = 1.
	/// </summary>
	private string GenSqlUnmapScript(string tableName, FbParameterTemplate primaryColumn, ref FbParameterTemplate[] columns)
	{
		FbParameterTemplate[] scriptColumns = [_idEcomParam, primaryColumn];
		columns = [..scriptColumns.Concat(columns)];
		var sql = $"UPDATE {tableName}\r\n    SET rm = 1\r\n    WHERE " +
		          $"{string.Join(" AND ", columns.Select(static c => $"{c.ParameterName.TrimStart('@')} = {c.ParameterName}"))}";
		return sql;
	}

	private string GenSqlSelectScript(string tableName, ref FbParameterTemplate[] primaryColumns)
	{
		// The e-commerce id always comes first, so every select is limited to the current shop.
		primaryColumns = [.. primaryColumns.Prepend(_idEcomParam)];

		// For a table T with key @k this produces "SELECT map.* FROM T map WHERE map.<ecommerce
		// column> = <its parameter> AND map.k = @k".
		var sql = $"SELECT map.*\r\n" +
		          $"FROM   {tableName} map\r\n" +
		          $"WHERE  " +
		          $"{string.Join(" AND ", primaryColumns.Select(static col => $"map.{col.ParameterName.TrimStart('@')} = {col.ParameterName}"))}";

		return sql;
	}

	#region Queries

	/// <summary>
	/// A row is returned when it is not removed and either its article or category has no match
	/// (the COALESCE defaults then give cat1 0 and d 1), or cat1 is 0, or d is 1, or escludi_ec is
	/// nonzero. Ordering is left to the database.
	/// </summary>
	private FbSelectCommand CreateSelectOrphanedArticoliCommand()
	{
		return CreateSelectCommand(
			"SELECT map.*, aaa.d, cat.cat1\r\n" +
			"FROM ALVERO_E2C_AAA_WOO map\r\n" +
 			"  LEFT JOIN aaa ON (aaa.id_aaa = map.id_aaa)\r\n" +
			"  LEFT JOIN cat ON (cat.id_cat = aaa.id_cat)\r\n" +
			"WHERE (@id_aaa < 0 OR map.id_aaa = @id_aaa)\r\n" +
			"  AND map.id_ecommerce = @id_ecommerce AND map.rm = 0\r\n" + 
			"  AND (COALESCE(cat.cat1, 0) = 0 OR COALESCE(aaa.d, 1) = 1 OR COALESCE(aaa.escludi_ec, 0) <> 0)",
			
			_idEcomParam,
			_idAaaParam);
	}

	/// <summary>
	/// Called with no extra templates, so the generated unmap matches only the e-commerce id and
	/// the key.
	/// </summary>
	private FbCommand MapUnmapAliquotaCommand()
		=> CreateUnmapAliquotaCommand();

	private FbCommand MapUnmapCategoriaCommand()
		=> CreateUnmapCategoriaCommand();

	private FbCommand MapUnmapArticoloCommand()
		=> CreateUnmapArticoloCommand();

	private FbCommand MapUnmapVarianteArticoloCommand()
		=> CreateUnmapVarianteArticoloCommand();

	#endregion

	/// <summary>
	/// Ties a reader positioned on a mapping row to its entity id and that row's lastUpd, for the
	/// hooks that build mapped results.
	/// </summary>
	protected internal readonly record struct MappedEntityReader(FbDataReader Reader, int EvoId, DateTimeOffset LastUpdate)
	{
		public static async LibValueTask<MappedEntityReader> ParseAsync(FbDataReader reader, int evoId, CancellationToken cancellationToken)
		{
			// Every mapping row is expected to have a non-null lastUpd, because it is read as a
			// plain DateTime.
			var localLastUpd = await reader.GetFieldValueAsync<DateTime>("lastUpd", cancellationToken).ConfigureAwait(false);
			return new MappedEntityReader(reader, evoId, localLastUpd);
		}

		/// <summary>
		/// The id is read from the named column first, then the reader is parsed as when the id is
		/// passed in directly.
		/// </summary>
		public static async LibValueTask<MappedEntityReader> ParseAsync(FbDataReader reader, string evoIdCol, CancellationToken cancellationToken)
		{
			var evoId = await reader.GetFieldValueAsync<int>(evoIdCol, cancellationToken).ConfigureAwait(false);
			return await ParseAsync(reader, evoId, cancellationToken);
		}

		public static LibValueTask<MappedEntityReader> ParseAliquotaAsync(FbDataReader reader, CancellationToken cancellationToken)
			=> ParseAsync(reader, "id_iva", cancellationToken);

		public static LibValueTask<MappedEntityReader> ParseArticoloAsync(FbDataReader reader, CancellationToken cancellationToken)
			=> ParseAsync(reader, "id_aaa", cancellationToken);
	}
}
