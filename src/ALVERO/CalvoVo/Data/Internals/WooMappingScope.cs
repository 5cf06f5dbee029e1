/*
 * Reads and writes the links between local entities and their WooCommerce counterparts on top of
 * the Firebird-backed base mapping scope. The OnGetMapped methods turn a row the base scope
 * supplies into a mapped record, or into null when the row has no WOO_ID. The list methods fill
 * shared parameter fields and stream a prepared command's rows through a local parser. The map
 * methods fill the same fields and run a non-query command. These parameter fields hold only the
 * values of the latest call, so each one is set just before its command runs.
 */
using System.Runtime.CompilerServices;

using PelteVia.Data;
using PelteVia.Linq;

using ALVERO.CalvoVo.Model;
using ALVERO.CalvoVo.Model.Mappings;
using ALVERO.CalvoVo.Model.Remote;

namespace ALVERO.CalvoVo.Data.Internals;

using MappedEntityReader = Evo.Sql.BaseEvoCommerceMappingScope.MappedEntityReader;

internal sealed partial class WooMappingScope : Evo.Sql.BaseEvoCommerceMappingScope
{
    /// <summary>
    /// A null WOO_ID means the local tax rate has no remote link, so null is returned. Otherwise
    /// the remote id and class are paired with the row's local id and last update.
    /// </summary>
    protected override async ValueTask<IMappedRemoteAliquota?> OnGetMappedAliquotaAsync(MappedEntityReader mappedEntity, CancellationToken cancellationToken)
    {
        if (await mappedEntity.Reader.GetNullableFieldValueAsync<int?>(WooId, cancellationToken).ConfigureAwait(false) is not int wooId)
        {
            return null;
        }

        // Read as a non-nullable string, unlike the id, so the row is expected to carry a class
        // whenever it has an id.
        var @class = await mappedEntity.Reader.GetFieldValueAsync<string>(WooClass, cancellationToken).ConfigureAwait(false);

        return new WooMappedRemoteTaxRate(wooId, @class, mappedEntity.EvoId, mappedEntity.LastUpdate);
    }

    /// <summary>
    /// Builds the record from the remote id alone, because a category link stores no class or
    /// variation.
    /// </summary>
    protected override async ValueTask<IMappedRemoteCategoria?> OnGetMappedCategoriaAsync(MappedEntityReader mappedEntity, CancellationToken cancellationToken)
    {
        if (await mappedEntity.Reader.GetNullableFieldValueAsync<int?>(WooId, cancellationToken).ConfigureAwait(false) is not int wooId)
        {
            return null;
        }

        return new WooMappedRemoteCategory(wooId, mappedEntity.EvoId, mappedEntity.LastUpdate);
    }

    protected override async ValueTask<IMappedRemoteArticolo?> OnGetMappedArticoloAsync(MappedEntityReader mappedEntity, CancellationToken cancellationToken)
    {
        if (await mappedEntity.Reader.GetNullableFieldValueAsync<int?>(WooId, cancellationToken).ConfigureAwait(false) is not int wooId)
        {
            return null;
        }

        // A variant's link also holds its variation, so it never stands for the whole product.
        return new WooMappedRemoteProduct(wooId, mappedEntity.EvoId, mappedEntity.LastUpdate)
        {
            VariationId = await mappedEntity.Reader.GetNullableFieldValueAsync<int?>(WooIdV, cancellationToken).ConfigureAwait(false)
        };
    }

    /// <summary>
    /// A negative remote id selects lookup by tax class instead of by id. For example, id -1 with
    /// class "reduced" runs the by-class command with only the class parameter set.
    /// </summary>
    protected internal override IAsyncEnumerable<IMappedRemoteAliquota> OnListAliquoteMappings(IRemoteAliquota remoteAliquota, CancellationToken cancellationToken)
    {
        var wooRemoteTaxRate = remoteAliquota.AsWooTaxRateMapping();

        if (wooRemoteTaxRate.Id < 0)
        {
            _wooClassParam.Value = wooRemoteTaxRate.Class;

            return ListAliquoteMappingsByClassCommand
            .SelectAsync<IMappedRemoteAliquota>(ParseMappedTaxRateAsync, cancellationToken)
            .WhereNotNull();
        }

        _wooIdParam.Value = wooRemoteTaxRate.Id;

        return ListAliquoteMappingsCommand
            .SelectAsync<IMappedRemoteAliquota>(ParseMappedTaxRateAsync, cancellationToken)
            .WhereNotNull();

        // Each record carries the id and class that were asked for, not values read from the row,
        // and only the row's local id and last update are taken from the reader. It awaits with
        // the outer token and ignores the one passed in.
        async ValueTask<IMappedRemoteAliquota> ParseMappedTaxRateAsync(FirebirdSql.Data.FirebirdClient.FbDataReader reader, CancellationToken _)
        {
            var mappedEntity = await MappedEntityReader.ParseAliquotaAsync(reader, cancellationToken);

            return new WooMappedRemoteTaxRate(wooRemoteTaxRate.Id, wooRemoteTaxRate.Class, mappedEntity.EvoId, mappedEntity.LastUpdate);
        }
    }

    /// <summary>
    /// Only WOO_ID filters the query, so it returns the product's own row and its variants' rows,
    /// and the parser narrows them.
    /// </summary>
    protected internal override IAsyncEnumerable<IMappedRemoteArticolo> OnListArticoliMappings(IRemoteArticolo remoteArticolo, CancellationToken cancellationToken)
    {
        var wooRemoteProd = remoteArticolo.AsWooProductMapping();

        _wooIdParam.Value = wooRemoteProd.Id;

        return ListArticoliMappingsCommand
        .SelectAsync<IMappedRemoteArticolo?>(ParseMappedProductAsync, cancellationToken)
        .WhereNotNull();

        // The product's rows are its own (no WOO_IDV) and its variants': only the one of the variation asked
        // for matches, so a product with mapped variants still resolves to one article.
        async ValueTask<IMappedRemoteArticolo?> ParseMappedProductAsync(FirebirdSql.Data.FirebirdClient.FbDataReader reader, CancellationToken _)
        {
            var mappedEntity = await MappedEntityReader.ParseArticoloAsync(reader, cancellationToken);
            // Nullable comparison: a request with VariationId null keeps only rows whose WOO_IDV
            // is null, and VariationId 7 keeps only rows with WOO_IDV 7.
            if (await reader.GetNullableFieldValueAsync<int?>(WooIdV, cancellationToken).ConfigureAwait(false) != wooRemoteProd.VariationId)
                return null;

            // VariationId is left unset on the result, unlike in OnGetMappedArticoloAsync.
            return new WooMappedRemoteProduct(wooRemoteProd.Id, mappedEntity.EvoId, mappedEntity.LastUpdate);
        }
    }

    /// <summary>
    /// Both parameters are set because a tax-rate link stores the class alongside the id.
    /// </summary>
    protected override Task OnMapAliquotaAsync(int evoId, IRemoteAliquota remoteAliquota, CancellationToken cancellationToken)
    {
        var wooRemoteTaxRate = remoteAliquota.AsWooTaxRateMapping();

        _wooIdParam.Value = wooRemoteTaxRate.Id;
        _wooClassParam.Value = wooRemoteTaxRate.Class;

        return MapAliquotaCommand.ExecuteNonQueryAsync(cancellationToken);
    }

    protected override Task OnMapCategoriaAsync(int evoId, IRemoteCategoria remoteCategoria, CancellationToken cancellationToken)
    {
        _wooIdParam.Value = remoteCategoria.AsWooCategoryMapping().Id;

        return MapCategoriaCommand.ExecuteNonQueryAsync(cancellationToken);
    }

    protected override Task OnMapArticoloAsync(int evoId, IRemoteArticolo remoteArticolo, CancellationToken cancellationToken)
    {
        _wooIdParam.Value = remoteArticolo.AsWooProductMapping().Id;

        return MapArticoloCommand.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// A variant is stored under its parent's remote id in WOO_ID, with its own remote id in
    /// WOO_IDV, which is the pair the product lookups above match on.
    /// </summary>
    protected override Task OnMapVarianteArticoloAsync(int evoId, IRemoteVarianteArticolo remoteVariante, CancellationToken cancellationToken)
    {
        _wooIdParam.Value = remoteVariante.Parent.RemoteId;
        _wooIdVarParam.Value = remoteVariante.RemoteId;

        return MapVarianteArticoloCommand.ExecuteNonQueryAsync(cancellationToken);
    }
}
