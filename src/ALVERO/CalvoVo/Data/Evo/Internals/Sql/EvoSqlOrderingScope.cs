/*
 * Writes e-commerce orders into Firebird by filling the parameters of this scope's prepared
 * commands and running them. UpsertOrdine binds the order header with its billing and shipping
 * parties and returns the row id the command reports. MapOrdine links an order id to a document
 * id. DeleteRigheOrdini and InsertRigaOrdine remove and add order lines, both keyed by the same
 * parent-id parameter. The parameter fields are shared instance state that each method overwrites
 * before executing, so calls on one scope must not overlap.
 */
using PelteVia.Data;using PelteVia.Data.Firebird;using System.Data;using System.Text.Json;
using ALVERO.CalvoVo.Data.Evo.Internals.Models;

namespace ALVERO.CalvoVo.Data.Evo.Internals.Sql;

internal sealed partial class EvoSqlOrderingScope : FbCommandScope {

	/// <summary>
	/// Every optional value is coalesced to DBNull.Value so the provider sends SQL NULL rather than
	/// leaving the parameter unset; the returned task yields the integer the command returns in its
	/// "id" column.
	/// </summary>
	public Task<int> UpsertOrdine(SerializedOrdine serializedOrdine, CancellationToken cancellationToken) {

		_idEcommerceParam.Value = serializedOrdine.ShopId;
		_ridParam.Value = serializedOrdine.Rid;
		_rifParam.Value = serializedOrdine.Ordine.Reference;
		// Timestamps are stored as Unix epoch milliseconds; wrapping the DateTime in a
		// DateTimeOffset takes its Kind into account, so a UTC value of 1970-01-01 00:00:01
		// becomes 1000.
		_dataInsParam.Value = new DateTimeOffset(serializedOrdine.Ordine.DataInserimento).ToUnixTimeMilliseconds();
		_dataModParam.Value = new DateTimeOffset(serializedOrdine.Ordine.DataModifica).ToUnixTimeMilliseconds();
		_pagClassParam.Value = (object?)serializedOrdine.Ordine.CodMetodoPagamento ?? DBNull.Value;
		_pagDesParam.Value = (object?)serializedOrdine.Ordine.MetodoPagamento ?? DBNull.Value;
		_pagRifParam.Value = (object?)serializedOrdine.Ordine.RifPagamento ?? DBNull.Value;
		_spedClassParam.Value = (object?)serializedOrdine.Ordine.CodMetodoSpedizione ?? DBNull.Value;
		_spedDesParam.Value = (object?)serializedOrdine.Ordine.MetodoSpedizione ?? DBNull.Value;
		_spedRifParam.Value = (object?)serializedOrdine.Ordine.RifSpedizione ?? DBNull.Value;
		_noteParam.Value = (object?)serializedOrdine.Ordine.Nota ?? DBNull.Value;
		_idValutaParam.Value = (object?)serializedOrdine.EvoValuta ?? DBNull.Value;
		_idCccParam.Value = (object?)serializedOrdine.EvoCcc ?? DBNull.Value;
		_idPagamParam.Value = (object?)serializedOrdine.EvoPagam ?? DBNull.Value;
		_idDestinazParam.Value = (object?)serializedOrdine.EvoDestinaz ?? DBNull.Value;
		_idSpedizParam.Value = (object?)serializedOrdine.EvoSpediz ?? DBNull.Value;
		_totLordoParam.Value = (object?)serializedOrdine.Ordine.Totale ?? DBNull.Value;
		_totNettoParam.Value = (object?)serializedOrdine.Ordine.TotaleImponibile ?? DBNull.Value;
		_totImpostaParam.Value = (object?)serializedOrdine.Ordine.TotaleImposta ?? DBNull.Value;
		// Discounts are stored negated as deltas, so a ScontoPerImponibile of 5.00 is written as
		// -5.00, and a null discount stays NULL.
		_deltaNettoParam.Value = serializedOrdine.Ordine.ScontoPerImponibile is decimal deltaNetto ? -deltaNetto : DBNull.Value;
		_deltaImpostaParam.Value = serializedOrdine.Ordine.ScontoPerImposta is decimal deltaImposta ? -deltaImposta : DBNull.Value;
		_spedNettoParam.Value = (object?)serializedOrdine.Ordine.ImponibileSpedizione ?? DBNull.Value;
		_spedImpostaParam.Value = (object?)serializedOrdine.Ordine.ImpostaSpedizione ?? DBNull.Value;

		// The billing party is dereferenced without a null check, so AnagraficaFatturazione must
		// be present for the call to succeed.
		var fatt = serializedOrdine.Ordine.AnagraficaFatturazione;
		_fattDenomParam.Value = fatt.Denominazione;
		_fattIndParam.Value = (object?)fatt.Indirizzo ?? DBNull.Value;
		_fattCapParam.Value = (object?)fatt.Cap ?? DBNull.Value;
		_fattLocParam.Value = (object?)fatt.Città ?? DBNull.Value;
		_fattProvParam.Value = (object?)fatt.Prov ?? DBNull.Value;
		// The nation is written through ToString, and a missing nation becomes NULL.
		_fattNazParam.Value = (object?)fatt.Nazione?.ToString() ?? DBNull.Value;
		_fattPivaParam.Value = (object?)fatt.PIva ?? DBNull.Value;
		_fattCfParam.Value = (object?)fatt.CodFisc ?? DBNull.Value;
		_fattEmailParam.Value = (object?)fatt.Email ?? DBNull.Value;
		_fattTelParam.Value = (object?)fatt.Telefono ?? DBNull.Value;

		// The shipping party may be absent; then every sped?.… access yields null and all shipping
		// columns are written as NULL.
		var sped = serializedOrdine.Ordine.AnagraficaSpedizione;
		_spedDenomParam.Value = (object?)sped?.Denominazione ?? DBNull.Value;
		_spedIndParam.Value = (object?)sped?.Indirizzo ?? DBNull.Value;
		_spedCapParam.Value = (object?)sped?.Cap ?? DBNull.Value;
		_spedLocParam.Value = (object?)sped?.Città ?? DBNull.Value;
		_spedProvParam.Value = (object?)sped?.Prov ?? DBNull.Value;
		_spedNazParam.Value = (object?)sped?.Nazione?.ToString() ?? DBNull.Value;
		_spedEmailParam.Value = (object?)sped?.Email ?? DBNull.Value;
		_spedTelParam.Value = (object?)sped?.Telefono ?? DBNull.Value;

		// The reader callback ignores its second argument and reads the "id" column as an int
		// using the method's own cancellation token.
		return
			UpsertOrdineCommand
			.SingleAsync((reader, c) => new ValueTask<int>(DbDataReaderExtensions.GetFieldValueAsync<int>(reader, "id", cancellationToken)), cancellationToken);

	}

	/// <summary>
	/// Sets the order id and the document id, then runs the mapping command; the affected-row count
	/// is not returned to the caller.
	/// </summary>
	public Task MapOrdine(int idOrdine, int idDocMast, CancellationToken cancellationToken) {

		_idParam.Value = idOrdine;
		_idDocMastParam.Value = idDocMast;

		return MapOrdineCommand.ExecuteNonQueryAsync(cancellationToken);

	}

	public Task DeleteRigheOrdini(int parentId, CancellationToken cancellationToken) {

		// This parameter is also set by InsertRigaOrdine, so the last call on the scope decides
		// which parent id a command uses.
		_idParentParam.Value = parentId;

		return DeleteRigheOrdineCommand.ExecuteNonQueryAsync(cancellationToken);

	}

	public Task InsertRigaOrdine(SerializedRigaOrdine serializedRigaOrdine, CancellationToken cancellationToken) {

		_idParentParam.Value = serializedRigaOrdine.ParentId;
		_posParam.Value = serializedRigaOrdine.Pos;
		// The rate and the article are referenced by their LocalId; a line without either one
		// writes NULL in that column.
		_idIvaParam.Value = (object?)serializedRigaOrdine.RigaOrdine.Aliquota?.LocalId ?? DBNull.Value;
		_idAaaParam.Value = (object?)serializedRigaOrdine.RigaOrdine.Articolo?.LocalId ?? DBNull.Value;
		_codParam.Value = (object?)serializedRigaOrdine.RigaOrdine.Cod ?? DBNull.Value;
		_nomeParam.Value = (object?)serializedRigaOrdine.RigaOrdine.Nome ?? DBNull.Value;
		// Quantity, unit price, subtotal and total values are bound directly and never NULL; only
		// the tax amounts are optional.
		_qtaParam.Value = serializedRigaOrdine.RigaOrdine.Quantità;
		_unitLordoParam.Value = serializedRigaOrdine.RigaOrdine.Unitario;
		_unitNettoParam.Value = serializedRigaOrdine.RigaOrdine.ImponibileUnitario;
		_unitImpostaParam.Value = (object?)serializedRigaOrdine.RigaOrdine.ImpostaUnitaria ?? DBNull.Value;
		_subLordoParam.Value = serializedRigaOrdine.RigaOrdine.Subtotale;
		_subNettoParam.Value = serializedRigaOrdine.RigaOrdine.ImponibileSubtotale;
		_subImpostaParam.Value = (object?)serializedRigaOrdine.RigaOrdine.ImpostaSubtotale ?? DBNull.Value;
		_lordoParam.Value = serializedRigaOrdine.RigaOrdine.Totale;
		_nettoParam.Value = serializedRigaOrdine.RigaOrdine.ImponibileTotale;
		_impostaParam.Value = (object?)serializedRigaOrdine.RigaOrdine.ImpostaTotale ?? DBNull.Value;

		// Each call inserts a single line at position Pos, so a full order is written with one
		// call per line.
		return InsertRigaOrdineCommand.ExecuteNonQueryAsync(cancellationToken);

	}

}
