/*
 * Builds the four Firebird commands for web orders. The first upserts the order head, keyed on
 * shop and remote id, and returns its ID. The second sets ID_DOCMAST on a given ID. The last two
 * delete and insert order lines keyed on ID_PARENT. The column list and the VALUES list of the
 * upsert and of the line insert are both generated from one array of parameter templates, so they
 * follow the same order and cannot drift apart.
 */
using FirebirdSql.Data.FirebirdClient;
using PelteVia.Data;
using PelteVia.Data.Firebird;

namespace ALVERO.CalvoVo.Data.Evo.Internals.Sql;

/// <summary>
/// Web orders in ALVERO_E2C_ORD and their lines in ALVERO_E2C_ORDROW. Each parameter is named after
/// its column.
/// </summary>
internal sealed partial class EvoSqlOrderingScope {

	/// <summary>
	/// Bound only by MapOrdineCommand as the row key. The upsert never writes ID; it reads it back
	/// through RETURNING.
	/// </summary>
	private readonly FbParameterTemplate _idParam = new("@id", FbDbType.Integer);
	/// <summary>
	/// Written only by MapOrdineCommand, never by the upsert.
	/// </summary>
	private readonly FbParameterTemplate _idDocMastParam = new("@id_docmast", FbDbType.Integer);
	private readonly FbParameterTemplate _idEcommerceParam = new("@id_ecommerce", FbDbType.Integer);
	/// <summary>
	/// Together with _idEcommerceParam, this forms the MATCHING key of the upsert. Its
	/// 100-character size bounds the remote ids that can be stored.
	/// </summary>
	private readonly FbParameterTemplate _ridParam = new("@rid", FbDbType.VarChar, 100);
	private readonly FbParameterTemplate _rifParam = new("@rif", FbDbType.VarChar, 256);
	/// <summary>
	/// Both time columns are bound as 64-bit integers, not as Firebird timestamps.
	/// </summary>
	private readonly FbParameterTemplate _dataInsParam = new("@data_ins", FbDbType.BigInt);
	private readonly FbParameterTemplate _dataModParam = new("@data_mod", FbDbType.BigInt);
	private readonly FbParameterTemplate _pagClassParam = new("@pag_class", FbDbType.VarChar, 100);
	private readonly FbParameterTemplate _pagDesParam = new("@pag_des", FbDbType.VarChar, 100);
	private readonly FbParameterTemplate _pagRifParam = new("@pag_rif", FbDbType.VarChar, 256);
	private readonly FbParameterTemplate _spedClassParam = new("@sped_class", FbDbType.VarChar, 100);
	private readonly FbParameterTemplate _spedDesParam = new("@sped_des", FbDbType.VarChar, 100);
	private readonly FbParameterTemplate _spedRifParam = new("@sped_rif", FbDbType.VarChar, 256);
	private readonly FbParameterTemplate _noteParam = new("@note", FbDbType.Text);
	private readonly FbParameterTemplate _idValutaParam = new("@id_valuta", FbDbType.Integer);
	private readonly FbParameterTemplate _idCccParam = new("@id_ccc", FbDbType.Integer);
	private readonly FbParameterTemplate _idPagamParam = new("@id_pag", FbDbType.Integer);
	private readonly FbParameterTemplate _idDestinazParam = new("@id_dest", FbDbType.Integer);
	private readonly FbParameterTemplate _idSpedizParam = new("@id_sped", FbDbType.Integer);
	private readonly FbParameterTemplate _fattDenomParam = new("@fatt_denom", FbDbType.VarChar, 256);
	private readonly FbParameterTemplate _fattIndParam = new("@fatt_indirizzo", FbDbType.VarChar, 256);
	private readonly FbParameterTemplate _fattCapParam = new("@fatt_cap", FbDbType.VarChar, 10);
	private readonly FbParameterTemplate _fattLocParam = new("@fatt_localita", FbDbType.VarChar, 100);
	private readonly FbParameterTemplate _fattProvParam = new("@fatt_prov", FbDbType.VarChar, 100);
	/// <summary>
	/// A fixed-length two-character field, the same size as _spedNazParam.
	/// </summary>
	private readonly FbParameterTemplate _fattNazParam = new("@fatt_naz", FbDbType.Char, 2);
	private readonly FbParameterTemplate _fattPivaParam = new("@fatt_piva", FbDbType.VarChar, 100);
	private readonly FbParameterTemplate _fattCfParam = new("@fatt_cf", FbDbType.VarChar, 100);
	private readonly FbParameterTemplate _fattEmailParam = new("@fatt_email", FbDbType.VarChar, 100);
	private readonly FbParameterTemplate _fattTelParam = new("@fatt_tel", FbDbType.VarChar, 100);
	private readonly FbParameterTemplate _spedDenomParam = new("@sped_denom", FbDbType.VarChar, 256);
	private readonly FbParameterTemplate _spedIndParam = new("@sped_indirizzo", FbDbType.VarChar, 256);
	private readonly FbParameterTemplate _spedCapParam = new("@sped_cap", FbDbType.VarChar, 10);
	private readonly FbParameterTemplate _spedLocParam = new("@sped_localita", FbDbType.VarChar, 100);
	private readonly FbParameterTemplate _spedProvParam = new("@sped_prov", FbDbType.VarChar, 100);
	private readonly FbParameterTemplate _spedNazParam = new("@sped_naz", FbDbType.Char, 2);
	private readonly FbParameterTemplate _spedEmailParam = new("@sped_email", FbDbType.VarChar, 100);
	private readonly FbParameterTemplate _spedTelParam = new("@sped_tel", FbDbType.VarChar, 100);
	private readonly FbParameterTemplate _totLordoParam = new("@tot_lordo", FbDbType.Decimal);
	private readonly FbParameterTemplate _totNettoParam = new("@tot_netto", FbDbType.Decimal);
	private readonly FbParameterTemplate _totImpostaParam = new("@tot_imposta", FbDbType.Decimal);
	private readonly FbParameterTemplate _deltaNettoParam = new("@delta_netto", FbDbType.Decimal);
	private readonly FbParameterTemplate _deltaImpostaParam = new("@delta_imposta", FbDbType.Decimal);
	private readonly FbParameterTemplate _spedNettoParam = new("@sped_netto", FbDbType.Decimal);
	private readonly FbParameterTemplate _spedImpostaParam = new("@sped_imposta", FbDbType.Decimal);

	/// <summary>
	/// The line fields start here. This template is passed to both DeleteRigheOrdineCommand and
	/// InsertRigaOrdineCommand.
	/// </summary>
	private readonly FbParameterTemplate _idParentParam = new("@id_parent", FbDbType.Integer);
	/// <summary>
	/// SMALLINT caps a line position at 32767.
	/// </summary>
	private readonly FbParameterTemplate _posParam = new("@pos", FbDbType.SmallInt);
	private readonly FbParameterTemplate _idIvaParam = new("@id_iva", FbDbType.Integer);
	private readonly FbParameterTemplate _idAaaParam = new("@id_aaa", FbDbType.Integer);
	private readonly FbParameterTemplate _codParam = new("@cod", FbDbType.VarChar, 100);
	private readonly FbParameterTemplate _nomeParam = new("@nome", FbDbType.VarChar, 256);
	private readonly FbParameterTemplate _qtaParam = new("@qta", FbDbType.Decimal);
	private readonly FbParameterTemplate _unitLordoParam = new("@unit_lordo", FbDbType.Decimal);
	private readonly FbParameterTemplate _unitNettoParam = new("@unit_netto", FbDbType.Decimal);
	private readonly FbParameterTemplate _unitImpostaParam = new("@unit_imposta", FbDbType.Decimal);
	private readonly FbParameterTemplate _subLordoParam = new("@subtot_lordo", FbDbType.Decimal);
	private readonly FbParameterTemplate _subNettoParam = new("@subtot_netto", FbDbType.Decimal);
	private readonly FbParameterTemplate _subImpostaParam = new("@subtot_imposta", FbDbType.Decimal);
	/// <summary>
	/// These reuse the parameter names of the order totals, so the line table gets TOT_LORDO,
	/// TOT_NETTO and TOT_IMPOSTA columns too. They are separate templates from _totLordoParam and
	/// its kin.
	/// </summary>
	private readonly FbParameterTemplate _lordoParam = new("@tot_lordo", FbDbType.Decimal);
	private readonly FbParameterTemplate _nettoParam = new("@tot_netto", FbDbType.Decimal);
	private readonly FbParameterTemplate _impostaParam = new("@tot_imposta", FbDbType.Decimal);

	/// <summary>
	/// Every command is built here, at construction, through the base scope's factory methods.
	/// </summary>
	public EvoSqlOrderingScope(in DbCommandScopeOptions options) : base(in options) {

		// The array order is both the column order and the VALUES order of the upsert, so adding a
		// template here adds its column and its value together. ID and ID_DOCMAST are absent.
		FbParameterTemplate[] ordCols = [
			_idEcommerceParam, _ridParam, _rifParam, _dataInsParam, _dataModParam,
			_pagClassParam, _pagDesParam, _pagRifParam, _spedClassParam, _spedDesParam, _spedRifParam, _noteParam,
			_idValutaParam, _idCccParam, _idPagamParam, _idDestinazParam, _idSpedizParam,
			_fattDenomParam, _fattIndParam, _fattCapParam, _fattLocParam, _fattProvParam, _fattNazParam,
			_fattPivaParam, _fattCfParam, _fattEmailParam, _fattTelParam,
			_spedDenomParam, _spedIndParam, _spedCapParam, _spedLocParam, _spedProvParam, _spedNazParam,
			_spedEmailParam, _spedTelParam,
			_totLordoParam, _totNettoParam, _totImpostaParam, _deltaNettoParam, _deltaImpostaParam,
			_spedNettoParam, _spedImpostaParam];
		// One row per shop and remote id: a collected order is updated in place, and keeps its ID
		// and its ID_DOCMAST.
		UpsertOrdineCommand = CreateSelectCommand(
			$"UPDATE OR INSERT INTO ALVERO_E2C_ORD ({Columns(ordCols)})\r\n" +
			$"   VALUES ({string.Join(", ", ordCols.Select(static p => p.ParameterName))})\r\n" +
			"   MATCHING (ID_ECOMMERCE, RID)\r\n" +
			"   RETURNING ID", ordCols);

		// It matches by primary key only, so an unknown ID updates no row instead of raising an
		// error.
		MapOrdineCommand = CreateCommand("UPDATE ALVERO_E2C_ORD SET ID_DOCMAST = @id_docmast WHERE ID = @id", _idDocMastParam, _idParam);

		// This removes every line of an order at once. Run before the inserts, it lets an order's
		// lines be rewritten whole instead of added to.
		DeleteRigheOrdineCommand = CreateCommand("DELETE FROM ALVERO_E2C_ORDROW WHERE ID_PARENT = @id_parent", _idParentParam);

		// A line has no matching key, so this is a plain INSERT: each run adds a row.
		FbParameterTemplate[] rowCols = [
			_idParentParam, _posParam, _idIvaParam, _idAaaParam, _codParam, _nomeParam, _qtaParam,
			_unitLordoParam, _unitNettoParam, _unitImpostaParam, _subLordoParam, _subNettoParam, _subImpostaParam,
			_lordoParam, _nettoParam, _impostaParam];
		InsertRigaOrdineCommand = CreateCommand(
			$"INSERT INTO ALVERO_E2C_ORDROW ({Columns(rowCols)})\r\n" +
			$"   VALUES ({string.Join(", ", rowCols.Select(static p => p.ParameterName))})", rowCols);

		// For example, "@fatt_indirizzo" becomes FATT_INDIRIZZO and "@id_pag" becomes ID_PAG, so
		// renaming a parameter template renames the column that the SQL writes.
		static string Columns(FbParameterTemplate[] parameters) => string.Join(", ", parameters.Select(static p => p.ParameterName.TrimStart('@').ToUpperInvariant()));
	}

	/// <summary>
	/// This is the only select-style command, because RETURNING ID yields one row holding the
	/// order's ID.
	/// </summary>
	private FbSelectCommand UpsertOrdineCommand { get; }
	private FbCommand MapOrdineCommand { get; }
	private FbCommand DeleteRigheOrdineCommand { get; }
	private FbCommand InsertRigaOrdineCommand { get; }
}
