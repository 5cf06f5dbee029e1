/*
 * Runs the Firebird select queries that load VAT rates, articles with their variants, descriptions
 * and price lists, and categories with their localized texts, turning each row into a model
 * object. The constructor builds the fixed and parameterized commands once through the base
 * scope's helpers and stores them in readonly fields, while the two category queries come from
 * object pools that create a command per entry. All article queries share one column list and one
 * row reader, EvoAaaSelector, so any change to that list must keep the column names it reads.
 * Results are exposed as async streams or single-row tasks that the caller enumerates or awaits.
 */
#nullable enable
using PelteVia;
using PelteVia.Collections;
using PelteVia.Data;
using PelteVia.Data.Firebird;
using PelteVia.Reusability;
using ALVERO.CalvoVo.Data.Evo.Internals.Models;
using FirebirdSql.Data.FirebirdClient;
using System.Runtime.CompilerServices;

namespace ALVERO.CalvoVo.Data.Evo.Internals.Sql;

internal sealed class EvoSqlQueryScope : PelteVia.Data.Firebird.FbCommandScope
{
    /// <summary>
    /// Same column list as the inline list query in DefineAliquoteCommands;
    /// MaterializeAliquotaAsync reads these three columns by name.
    /// </summary>
    private const string SqlSelectAliquota =
        "SELECT iva.id_iva, iva.iv_a, iva.aliva\r\n" +
        "FROM iva";

    /// <summary>
    /// Shared column list for every article query; the alias id and the other column names must
    /// match what EvoAaaSelector reads. All joins are LEFT, so a missing unit, brand, VAT, size or
    /// colour leaves that column null instead of dropping the article.
    /// </summary>
    private const string SqlSelectExportAaa =
        "SELECT aaa.id_aaa AS id, aaa.codA, aaa.codN, aaa.id_cat, aaa.giacenza, aaa.id_padre,\r\n" +
        "    aaa.ord_cli, aaa.novita, aaa.peso, um.um, marca.marca, iva.id_iva,\r\n" +
        "    taglie.taglia, tipo_taglia.tipo_taglia, colori.colore\r\n" +
        "FROM aaa\r\n" +
        "    LEFT JOIN um                ON (aaa.id_um = um.id_um)\r\n" +
        "    LEFT JOIN marca             ON (aaa.id_marca = marca.id_marca)\r\n" +
        "    LEFT JOIN iva               ON (aaa.id_iva = iva.id_iva)\r\n" +
        "    LEFT JOIN cat               ON (aaa.id_cat = cat.id_cat)\r\n" +
        "    LEFT JOIN taglie            ON (aaa.id_taglia = taglie.id_taglia)\r\n" +
        "    LEFT JOIN tipo_taglia       ON (taglie.id_tipo_taglia = tipo_taglia.id_tipo_taglia)\r\n" +
        "    LEFT JOIN colori            ON (aaa.id_colori = colori.id_colori)";

    /// <summary>
    /// The server time read inside the fetch transaction: the snapshot time of the loaded entities.
    /// </summary>
    private const string SqlGetTransactionTimestamp =
        "SELECT CURRENT_TIMESTAMP AS ts FROM RDB$DATABASE";

    /// <summary>
    /// Export filter: d must be 0, a null escludi_ec counts as 0, and the category's cat1 must be
    /// 1; because cat is LEFT JOINed, this last test also drops articles with no matching category
    /// row.
    /// </summary>
    private const string SqlWhereExportAaaArticoloEClienteReale =
        "aaa.d = 0 AND COALESCE(aaa.escludi_ec, 0) = 0 AND cat.cat1 = 1";

    /// <summary>
    /// Ends inside the WHERE clause, so the queries built on it append their extra conditions
    /// starting with AND.
    /// </summary>
    private const string SqlSelectExportAaaArticoli =
        SqlSelectExportAaa + "\r\nWHERE " + SqlWhereExportAaaArticoloEClienteReale;

    public EvoSqlQueryScope(in PelteVia.Data.DbCommandScopeOptions options) : base(in options)
    {
        // Commands are created here, after the base constructor has run; passing the readonly
        // fields as out arguments lets the Define methods assign them, since readonly fields can
        // only be set during construction.
        _cmdGetTransactionTimestamp = CreateSelectCommand(SqlGetTransactionTimestamp);
        DefineAliquoteCommands(out _cmdListAliquote, out _cmdGetAliquota);
        DefineArticoliCommands(out _cmdListAaa, out _cmdListAaaVarianti, out _cmdListAaaDes, out _cmdListAaaListini, out _cmdGetAaa, out _cmdListCatAaa);
        DefineCategorieCommands(out _pooledCmdListCat, out _pooledCmdListCatLoc);
    }

    private readonly FbSelectCommand _cmdGetTransactionTimestamp;
    /// <summary>
    /// Reads CURRENT_TIMESTAMP from the one-row system table as a DateTime from the column aliased
    /// ts.
    /// </summary>
    public Task<DateTime> GetTransactionTimestampAsync(CancellationToken cancellationToken = default)
    {
        return _cmdGetTransactionTimestamp.SingleAsync(async (reader, _) =>
            await reader.GetFieldValueAsync<DateTime>("ts", cancellationToken),
        cancellationToken);
    }

    #region Aliquote

    private readonly FbSelectCommand _cmdListAliquote;
    private readonly Defined<FbSelectCommand> _cmdGetAliquota;

    private void DefineAliquoteCommands(
        out FbSelectCommand cmdListAliquote,
        out Defined<FbSelectCommand> cmdGetAliquota)
    {
        cmdListAliquote = CreateSelectCommand($@"SELECT iva.id_iva, iva.iv_a, iva.aliva
FROM iva");

        // The integer parameter idIva is filled by the id passed to Invoke in GetAliquotaAsync.
        cmdGetAliquota = DefineSelectCommand(sqlBuilder => $@"{SqlSelectAliquota}
WHERE iva.id_iva = {sqlBuilder.Param("idIva", FbDbType.Integer)}");
    }

    public IAsyncEnumerable<EvoAliquota> ListAliquoteAsync(CancellationToken cancellationToken)
    {
        return _cmdListAliquote.SelectAsync(MaterializeAliquotaAsync, cancellationToken);
    }

    public ValueTask<EvoAliquota> GetAliquotaAsync(int id, CancellationToken cancellationToken)
    {
        // Wraps the Task returned by SingleAsync in a ValueTask, so each call still allocates that
        // task.
        return new ValueTask<EvoAliquota>(_cmdGetAliquota.Invoke(id).SingleAsync(MaterializeAliquotaAsync, cancellationToken));
    }

    /// <summary>
    /// Id is required; a null iv_a becomes an empty Nome, while a null aliva stays null in Valore.
    /// </summary>
    private static async ValueTask<EvoAliquota> MaterializeAliquotaAsync(FbDataReader reader, CancellationToken cancellationToken)
    {
        var aliquota = new EvoAliquota(
            Id: await reader.GetFieldValueAsync<int>("id_iva", cancellationToken).ConfigureAwait(false))
        {
            Nome = await reader.GetNullableFieldValueAsync<string>("iv_a", cancellationToken).ConfigureAwait(false) ?? string.Empty,
            Valore = await reader.GetNullableFieldValueAsync<decimal>("aliva", cancellationToken).ConfigureAwait(false)
        };

        return aliquota;
    }

    #endregion

    #region Articoli (Aaa)

    private readonly FbSelectCommand _cmdListAaa;
    private readonly Defined<FbSelectCommand> _cmdListAaaVarianti;
    private readonly Defined<FbSelectCommand> _cmdListAaaDes;
    private readonly Defined<FbSelectCommand> _cmdListAaaListini;
    private readonly Defined<FbSelectCommand> _cmdGetAaa;
    private readonly Defined<FbSelectCommand> _cmdListCatAaa;

    private void DefineArticoliCommands(
        out FbSelectCommand cmdListAaa,
        out Defined<FbSelectCommand> cmdListAaaVarianti,
        out Defined<FbSelectCommand> cmdlistAaaDes,
        out Defined<FbSelectCommand> cmdListAaaListini,
        out Defined<FbSelectCommand> cmdGetAaa,
        out Defined<FbSelectCommand> cmdListCatAaa)
    {

        // Top-level articles only: id_padre < 1 excludes variants, which are loaded per parent by
        // the varianti command; a null id_padre makes the comparison unknown in SQL, so those rows
        // are excluded too.
        cmdListAaa = CreateSelectCommand($@"{SqlSelectExportAaa}
WHERE aaa.d = 0 AND COALESCE(aaa.escludi_ec, 0) = 0 AND cat.cat1 = 1
  AND aaa.id_padre < 1");

        // A single article matches if it passes the export filter or is a variant (id_padre > 0),
        // so a variant can be found even when it fails the filter itself; GetArticoloAsync then
        // climbs to its parent.
        cmdGetAaa = DefineSelectCommand(sqlBuilder => $@"{SqlSelectExportAaa}
WHERE aaa.id_aaa = {sqlBuilder.Param("idAaa", FbDbType.Integer)}
  AND (({SqlWhereExportAaaArticoloEClienteReale}) OR (aaa.id_padre > 0))");

        // The localized description falls back to the article's own des when aaa_des.des is null;
        // isoname is null when no language row matches.
        cmdlistAaaDes = DefineSelectCommand(sqlBuilder => $@"SELECT ling.isoname, COALESCE(aaa_des.des, aaa.des) AS aaa_des, aaa_des.estesa_html, aaa_des.estesa
FROM aaa_des
    LEFT JOIN  aaa              ON (aaa.id_aaa = aaa_des.id_aaa)
    LEFT JOIN  ling             ON (aaa_des.id_ling = ling.id_ling)
WHERE aaa_des.id_aaa = {sqlBuilder.Param("idAaa", FbDbType.Integer)}");

        // Rows with a null id_listino are filtered out, which lets ListArticoloListiniAsync read
        // that column as a non-null int.
        cmdListAaaListini = DefineSelectCommand(sqlBuilder => $@"SELECT listini_aaa.id_listino, listini_aaa.listino
FROM listini_aaa
WHERE listini_aaa.id_aaa = {sqlBuilder.Param("id", FbDbType.Integer)}
  AND listini_aaa.id_listino IS NOT NULL");

        // Variants are articles that pass the export filter and whose id_padre equals the given
        // parent id.
        cmdListAaaVarianti = DefineSelectCommand(sqlBuilder => $@"{SqlSelectExportAaaArticoli}
  AND aaa.id_padre = {sqlBuilder.Param("id", FbDbType.Integer)}");

        // Top-level articles of one category that pass the export filter.
        cmdListCatAaa = DefineSelectCommand(sqlBuilder => $@"{SqlSelectExportAaaArticoli}
  AND cat.id_cat = {sqlBuilder.Param("id", FbDbType.Integer)}
  AND aaa.id_padre < 1");
    }

    public IAsyncCountableEnumerable<EvoAaa> ListArticoliAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // The row position supplied by SelectCountedAsync is ignored; each row goes through
        // EvoAaaSelector.
        return _cmdListAaa.
            SelectCountedAsync((reader, position, ct) => EvoAaaSelector(reader, ct), cancellationToken);
    }

    public IAsyncEnumerable<EvoAaa> ListArticoloVariantiAsync(int idArticolo, CancellationToken cancellationToken)
    {
        return _cmdListAaaVarianti.Invoke(idArticolo).SelectAsync(EvoAaaSelector, cancellationToken);
    }

    public IAsyncEnumerable<EvoAaaLoc> ListArticoloDesAsync(int idArticolo, CancellationToken cancellationToken)
    {
        return _cmdListAaaDes.Invoke(idArticolo).SelectAsync(async (reader, ct) =>
        {
            // isoname is passed through Uncoalesce before becoming the language key of the
            // description.
            string? linguaIso2 = (await reader.GetNullableFieldValueAsync<string>("isoname", cancellationToken).ConfigureAwait(false)).Uncoalesce();
            string? estesa = await reader.GetNullableFieldValueAsync<string>("estesa_html", cancellationToken).ConfigureAwait(false);
            // Whitespace-only HTML counts as absent: with estesa_html = "  ", IsHtml is false and
            // DesEstesa comes from the plain estesa column.
            var isHtml = !string.IsNullOrWhiteSpace(estesa);

            if (!isHtml)
                estesa = await reader.GetNullableFieldValueAsync<string>("estesa", cancellationToken).ConfigureAwait(false);

            var loc = new EvoAaaLoc(linguaIso2)
            {
                Des = await reader.GetNullableFieldValueAsync<string>("aaa_des", cancellationToken).ConfigureAwait(false) ?? string.Empty,
                DesEstesa = estesa ?? string.Empty,
                IsHtml = isHtml
            };

            return loc;
        }, cancellationToken);
    }

    public IAsyncEnumerable<EvoAaaListino> ListArticoloListiniAsync(int idArticolo, CancellationToken cancellationToken)
    {
        return _cmdListAaaListini.Invoke(idArticolo).SelectAsync(async (reader, token) =>
        {
            // A null listino stays null in PrezzoListino.
            var listino = new EvoAaaListino(await reader.GetFieldValueAsync<int>("id_listino", token).ConfigureAwait(false))
            {
                PrezzoListino = await reader.GetNullableFieldValueAsync<decimal>("listino", token).ConfigureAwait(false),
            };

            return listino;
        }, cancellationToken);
    }

    public async ValueTask<EvoAaa?> GetArticoloAsync(int id, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        EvoAaa? articolo = await _cmdGetAaa.Invoke(id).SingleAsync(
            (reader, ct) => EvoAaaSelector(reader, ct), cancellationToken).ConfigureAwait(false);

        // Follows id_padre upward: asking for variant 42 whose id_padre is 10 recurses on 10 and
        // returns that article once its IdPadre is null; a null result from the lookup makes the
        // condition false and is returned as null.
        return
            articolo?.IdPadre > 0
            ? await GetArticoloAsync(articolo.IdPadre.Value, cancellationToken).ConfigureAwait(false)
            : articolo;
    }

    public IAsyncCountableEnumerable<EvoAaa> ListArticoliFromCatAsync(int catId, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        return _cmdListCatAaa.Invoke(catId).
            SelectCountedAsync((reader, position, ct) => EvoAaaSelector(reader, ct), cancellationToken);
    }

    /// <summary>
    /// Maps one row of the shared article column list; text columns default to empty strings,
    /// except colour, size and size type, which stay null.
    /// </summary>
    private static async ValueTask<EvoAaa> EvoAaaSelector(FbDataReader reader, CancellationToken ct)
    {
        var articolo = new EvoAaa(
            Id: await reader.GetFieldValueAsync<int>("id", ct).ConfigureAwait(false))
        {
            CodA = await reader.GetNullableFieldValueAsync<string>("codA", ct).ConfigureAwait(false) ?? string.Empty,
            CodN = await reader.GetNullableFieldValueAsync<string>("codN", ct).ConfigureAwait(false) ?? string.Empty,
            CatId = await reader.GetNullableFieldValueAsync<int>("id_cat", ct).ConfigureAwait(false),
            Novità = await reader.GetNullableFieldValueAsync<bool>("novita", ct).ConfigureAwait(false),
            Giacenza = await reader.GetNullableFieldValueAsync<int>("giacenza", ct).ConfigureAwait(false),
            Impegnati = await reader.GetNullableFieldValueAsync<int>("ord_cli", ct).ConfigureAwait(false),
            Peso = await reader.GetNullableFieldValueAsync<decimal>("peso", ct).ConfigureAwait(false),
            UnitàMisura = await reader.GetNullableFieldValueAsync<string>("um", ct).ConfigureAwait(false) ?? string.Empty,
            Marca = await reader.GetNullableFieldValueAsync<string>("marca", ct).ConfigureAwait(false) ?? string.Empty,
            AliquotaId = await reader.GetNullableFieldValueAsync<int>("id_iva", ct).ConfigureAwait(false),

            DesColore = await reader.GetNullableFieldValueAsync<string>("colore", ct).ConfigureAwait(false),
            DesTaglia = await reader.GetNullableFieldValueAsync<string>("taglia", ct).ConfigureAwait(false),
            TipoTaglia = await reader.GetNullableFieldValueAsync<string>("tipo_taglia", ct).ConfigureAwait(false),

            IdPadre = await reader.GetNullableFieldValueAsync<int>("id_padre", ct).ConfigureAwait(false) is int c and > 0 ?
                c : null,
        };

        return articolo;
    }

    #endregion

    #region Categorie

    private readonly ReusableObjectPool<Defined<FbSelectCommand>> _pooledCmdListCat;
    private readonly ReusableObjectPool<Defined<FbSelectCommand>> _pooledCmdListCatLoc;

    private void DefineCategorieCommands(
        out ReusableObjectPool<Defined<FbSelectCommand>> pooledCmdListCat,
        out ReusableObjectPool<Defined<FbSelectCommand>> pooledCmdListCatLoc)
    {
        // Each pool entry is its own defined command with MinSize set to 2; the idParent parameter
        // appears twice in the SQL.
        pooledCmdListCat = new ReusableObjectPool<Defined<FbSelectCommand>>(pool => DefineSelectCommand(
            sqlBuilder =>
            {
                var idParent = sqlBuilder.Param("idParent", FbDbType.Integer);
                return $@"SELECT cat.id_cat, cat.padre
FROM cat
WHERE (cat.padre = {idParent}) OR ({idParent} IS NULL AND cat.padre < 0)
ORDER BY cat.id_cat";
            })) { MinSize = 2 };

        pooledCmdListCatLoc = new ReusableObjectPool<Defined<FbSelectCommand>>(pool => DefineSelectCommand(
            sqlBuilder => $@"SELECT ling.isoname, cat_des.d_breve, cat_des.d_lunga
FROM cat_des
    LEFT JOIN ling ON (cat_des.id_ling = ling.id_ling)
WHERE cat_des.id_cat = {sqlBuilder.Param("id", FbDbType.Integer)}")) { MinSize = 2 };
    }

    /// <summary>
    /// Cursore asincrono degli ID delle Categorie (IDs opzionalmente filtrati da un <paramref
    /// name="idParent"/>).
    /// </summary>
    public async IAsyncEnumerable<EvoCat> ListCategoriesAsync(int? idParent,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // In an async iterator the lease is disposed only when enumeration ends or the enumerator
        // is disposed, so the command stays out of the pool for the whole iteration.
        using var lease = _pooledCmdListCat.Acquire(out var cmd);

        // A null idParent is sent as -1, so the query returns categories whose padre equals -1;
        // IdPadre is taken from the argument rather than read from the padre column.
        await foreach (var cat in cmd.Invoke(idParent ?? -1).SelectAsync(async (reader, c) =>
            new EvoCat(Id: await reader.GetFieldValueAsync<int>("id_cat", cancellationToken).ConfigureAwait(false))
            {
                // Importante: fare partire l'ID parent da -1 e non da 0, altrimenti scavalco le radici dentro il PGH
                IdPadre = idParent ?? -1
            },
            cancellationToken).ConfigureAwait(false))
        {
            yield return cat;
        }
    }

    /// <summary>
    /// Cursore asincrono dei dati di localizzazione di una Categoria per uno specifico ID.
    /// </summary>
    public async IAsyncEnumerable<EvoCatDes> ListCategoriesLocAsync(int idCat,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // As in ListCategoriesAsync, the pooled command is held until the stream is finished or
        // disposed.
        using var lease = _pooledCmdListCatLoc.Acquire(out var cmd);

        await foreach (var loc in cmd.Invoke(idCat).SelectAsync(async (reader, token) =>
        {
            var linguaIso2 = (await reader.GetNullableFieldValueAsync<string>("isoname", cancellationToken).ConfigureAwait(false)).Uncoalesce();

            // Short and long descriptions are trimmed, and a null column gives an empty string.
            var loc = new EvoCatDes(linguaIso2)
            {
                Nome = (await reader.GetNullableFieldValueAsync<string>("d_breve", cancellationToken).ConfigureAwait(false))?.Trim() ?? string.Empty,
                Descrizione = (await reader.GetNullableFieldValueAsync<string>("d_lunga", cancellationToken).ConfigureAwait(false))?.Trim() ?? string.Empty,
            };

            return loc;
        },
        cancellationToken).ConfigureAwait(false))
        {
            yield return loc;
        }
    }

    #endregion
}
