/*
 * Integration tests for the commerce layer, run against the shared Firebird test database. Each
 * test first boots a host with the core services and the WooCommerce commerce services. The tests
 * then check the commerce schema migrations, a round trip of one category mapping through a
 * mapping scope, and the loading of articles with their category, VAT, price and variants. Raw SQL
 * through Scalar is used to check results and to seed rows around the service calls.
 */
using ALVERO.CalvoVo.Data.Evo.Internals;
using ALVERO.CalvoVo.Data.Evo.Internals.Sql;
using ALVERO.CalvoVo.Data.Evo.Model;
using ALVERO.CalvoVo.Data.Internals;
using ALVERO.CalvoVo.Hosting;
using ALVERO.CalvoVo.Internals;
using ALVERO.CalvoVo.Model;
using ALVERO.CalvoVo.Model.Mappings;
using ALVERO.Hosting;
using EvoWorkhorse.Abstractions.Data;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using PelteVia.Data;
using PelteVia.Extensions.DependencyInjection;
using PelteVia.Extensions.Hosting;
using Xunit;

namespace ALVERO.Tests;

/// <summary>
/// Sharing the TestEvoRoot collection keeps these tests from running in parallel with other tests
/// that use the same database root.
/// </summary>
[Collection(nameof(TestEvoRoot))]
public class CommerceTests
{
    /// <summary>
    /// The boot must finish before a test takes anything from the database pool. TestEvoRoot.Root
    /// is read first so that the fixture is initialized before the host is built.
    /// </summary>
    private static async Task<IHost> BootedHostAsync()
    {
        _ = TestEvoRoot.Root;
        var appBuilder = new AppBuilder([]);
        appBuilder.Services.AddAlveroCore();
        appBuilder.Services.AddCalvoVo(commerce => commerce.AddWooCommerce());
        var host = appBuilder.Build();
        await host.Services.GetRequiredService<IAlveroHost>().Bootstrapper.BootAsync(CancellationToken.None);
        return host;
    }

    private static FbConnection OpenEvo()
    {
        // Every test in this file reads and writes the "Az0Dati" database, which is the same one
        // the booted host migrates.
        var connection = new FbConnection(TestFirebird.ConnectionStringFor("Az0Dati"));
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Returns the first column of the first row. It is also used for INSERT and DELETE statements,
    /// where the result is ignored.
    /// </summary>
    private static object? Scalar(FbConnection connection, string sql)
    {
        using var command = new FbCommand(sql, connection);
        return command.ExecuteScalar();
    }

    [Fact]
    public async Task CommerceMigrations_CreateTablesAndViewsOnce()
    {
        using var host = await BootedHostAsync();
        await host.Services.GetRequiredService<IEvoDatabasePool>().Latest.EnsureMigratedAsync();

        await using var connection = OpenEvo();
        // Tables and views are both listed in RDB$RELATIONS, so a count of exactly 1 per name
        // covers the four tables and three views alike.
        foreach (var name in new[] { "ALVERO_E2C_ORD", "ALVERO_E2C_ORDROW", "QEWH_E2C_ORD", "QEWH_E2C_ORDROW", "ALVERO_E2C_AAA_WOO", "ALVERO_E2C_CAT_WOO", "ALVERO_E2C_IVA_WOO" })
            Assert.Equal(1, Convert.ToInt32(Scalar(connection, $"SELECT COUNT(*) FROM RDB$RELATIONS WHERE RDB$RELATION_NAME = '{name}'")));
        // On a database that is already migrated, a second run of each migrator must return
        // nothing. This shows that migrations are not applied twice.
        Assert.Empty(await new EvoDbCommerceMigrator().RunAsync(connection));
        Assert.Empty(await new WooDbMigrator(NullLogger<WooDbMigrator>.Instance).RunAsync(connection));

        // A line with no IVA takes its rate from tax over net: 22 on 100 is 0.22.
        Scalar(connection, "INSERT INTO ALVERO_E2C_ORD (ID, RID, RIF, DATA_INS, DATA_MOD, ID_ECOMMERCE, FATT_DENOM) VALUES (-1, '-1', 'x', 0, 0, 1, 'x')");
        Scalar(connection, "INSERT INTO ALVERO_E2C_ORDROW (ID_PARENT, POS, NOME, QTA, UNIT_NETTO, UNIT_IMPOSTA) VALUES (-1, 1, 'x', 1, 100, 22)");
        try
        {
            Assert.Equal(0.22m, Convert.ToDecimal(Scalar(connection, "SELECT UNIT_IMPOSTA_PERCENT FROM QEWH_E2C_ORDROW WHERE ID_PARENT = -1")));
        }
        finally
        {
            // Cleanup runs even if the assertion fails, so the seeded order -1 does not stay
            // behind for later tests.
            Scalar(connection, "DELETE FROM ALVERO_E2C_ORD WHERE ID = -1");
        }
    }

    [Fact]
    public async Task MappingScope_MapsReadsBackAndUnmaps()
    {
        using var host = await BootedHostAsync();
        await host.Services.GetRequiredService<IEvoDatabasePool>().Latest.EnsureMigratedAsync();
        await using var connection = OpenEvo();
        var shop = new EvoShopParameters(1, 11, "http://127.0.0.1:8780/");

        // The scope runs inside a transaction begun on the connection. It is disposed with
        // commitTransaction: true, so the mapping changes are committed before the final SELECT
        // reads them.
        await using (var scope = new WooMappingScope(shop, await connection.BeginScopeAsync(CancellationToken.None)))
        {
            scope.SnapshotTimestamp = DateTimeOffset.Now;
            // Maps local category 3 to remote category 42. Reading it back must return 42 before
            // the unmap.
            await scope.MapCategoriaAsync(3, new WooMappedRemoteCategory(42, 3, DateTimeOffset.Now), CancellationToken.None);
            Assert.Equal(42, (await scope.GetMappedCategoriaAsync(3, CancellationToken.None)).AsWooCategoryMapping().Id);
            await scope.UnmapCategoriaAsync(3, CancellationToken.None);
            await scope.DisposeAsync(commitTransaction: true);
        }

        // After the unmap, the mapping row for category 3 still exists, with RM set to "1", rather
        // than being deleted.
        Assert.Equal("1", Convert.ToString(Scalar(connection, "SELECT RM FROM ALVERO_E2C_CAT_WOO WHERE ID_CAT = 3")));
    }

    [Fact]
    public async Task DataLoader_BuildsArticleWithCategoryChainVatPriceAndVariants()
    {
        using var host = await BootedHostAsync();
        var options = await host.Services.GetRequiredService<IEvoDatabasePool>().Latest.BeginScopeAsync(cancellationToken: CancellationToken.None);
        await using var queryScope = new EvoSqlQueryScope(in options);
        // DataLoader is created by the container, with the query scope passed as an extra
        // argument.
        using var loader = host.Services.Activate<DataLoader>(queryScope);

        // Article 2 must yield exactly one item.
        var articoli = await loader.LoadArticoloAsync(2, CancellationToken.None);
        var maglietta = Assert.Single(await articoli.ToListAsync());

        Assert.Equal("MAGLIA01", maglietta.CodAlfaNumerico);
        Assert.Equal("Abbigliamento", maglietta.Categoria.Nome.ToString());
        Assert.Equal(22m, maglietta.Aliquota.Valore);
        Assert.Equal(25m, maglietta.ListiniPrezzo[1]);
        Assert.Contains("cotone", maglietta.Descrizione.ToString());
        // The variants come back in order, and their sizes and colours pair up: S with Rosso, M
        // with Blu.
        Assert.Equal(["S", "M"], maglietta.Varianti.Select(v => v.NomeVariante));
        Assert.Equal(["Rosso", "Blu"], maglietta.Varianti.Select(v => v.Colore));

        var tazze = Assert.Single(await (await loader.LoadArticoloAsync(1, CancellationToken.None)).ToListAsync()).Categoria;
        // ToString(false) gives the whole category chain from root to leaf, joined by " / ".
        Assert.Equal("Casa / Cucina / Tazze", tazze.ToString(false));
    }
}
