/*
 * End-to-end tests drive the built program through TestAlvero messages and check both sides: the
 * shop's REST API through TestWooShop, and the Az0Dati Firebird database through small SQL
 * helpers. Each test starts its own shop process and points the ECOMMERCE row at it, then boots
 * the program with PreBoot followed by GetBootInfo. It then sends Commerce jobs such as ShowUI,
 * the Upsert and Delete jobs, CollectOrdini and MapOrdine, and compares products, categories,
 * variations, orders and mapping tables. The database is shared by the tests in the collection, so
 * every test that edits sample rows puts them back in a finally block.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using FirebirdSql.Data.FirebirdClient;
using PelteVia.SeTC;
using Xunit;
using static ALVERO.Tests.TestAlvero;

namespace ALVERO.Tests;

/// <summary>
/// The shop jobs through the built program, against the WooCommerce stand-in (stubs/WooShop) started
/// on a free port, which the sample ECOMMERCE row is pointed at.
/// </summary>
[Collection(nameof(TestEvoRoot))]
public class ShopTests
{
    /// <summary>
    /// The shop's INI file under the test root. Tests that write it, or make the program create it,
    /// delete it afterwards.
    /// </summary>
    private static readonly string Ini = Path.Combine(TestEvoRoot.Root, "Az0", "eCommerce", "CalvoVo[1].ini");

    /// <summary>
    /// Any extra environment pairs go to TestAlvero. The two boot messages are sent before
    /// returning, so callers can send Commerce jobs at once.
    /// </summary>
    private static async Task<TestAlvero> StartAsync(params (string, string)[] environment)
    {
        var alvero = new TestAlvero(environment);
        await alvero.SendAsync(Boot + "PreBoot", PreBoot);
        await alvero.SendAsync(Boot + "GetBootInfo");
        return alvero;
    }

    /// <summary>
    /// Keeps only the first column of each row.
    /// </summary>
    private static List<object?> Erp1(string sql, params object[] values) => Erp(sql, values).Select(r => r[0]).ToList();

    private static List<object?[]> Erp(string sql, params object[] values)
    {
        using var connection = new FbConnection(TestFirebird.ConnectionStringFor("Az0Dati"));
        connection.Open();
        using var command = new FbCommand(sql, connection);
        for (var i = 0; i < values.Length; i++)
            command.Parameters.AddWithValue($"@p{i}", values[i]);
        if (!sql.StartsWith("SELECT"))
            return [[command.ExecuteNonQuery()]];
        using var reader = command.ExecuteReader();
        var rows = new List<object?[]>();
        while (reader.Read())
            rows.Add(Enumerable.Range(0, reader.FieldCount).Select(i => reader.IsDBNull(i) ? null : reader.GetValue(i)).ToArray());
        return rows;
    }

    /// <summary>
    /// Looks up the shop id mapped to an ERP row, skipping rows flagged in RM, and returns null
    /// when there is no such row. Table and key are spliced into the SQL text; only the id is
    /// passed as a parameter.
    /// </summary>
    private static int? WooId(string table, string key, int id) => Erp1($"SELECT WOO_ID FROM {table} WHERE {key} = @p0 AND RM = 0", id).SingleOrDefault() as int?;

    private static async Task ShowUIAsync(TestAlvero alvero) => await alvero.SendAsync(Commerce + "ShowUI", """{"idNegozio":1}""");

    [Fact]
    public async Task ShowUI_PublishesTheShop_AndUpdatesOnTheSecondRun()
    {
        await using var shop = await TestWooShop.StartAsync();
        await using var alvero = await StartAsync();
        await ShowUIAsync(alvero);

        // The shop reports the tax rate with four decimals.
        Assert.Equal("22.0000", (await shop.GetAsync("wc/v3/taxes")).AsArray().Single()!["rate"]!.ToString());
        var cats = (await shop.GetAsync("wc/v3/products/categories")).AsArray().ToDictionary(c => c!["name"]!.ToString(), c => c!);
        Assert.Equal(["Abbigliamento", "Casa", "Cucina", "Tazze"], cats.Keys.Order());
        // Tazze is nested under Cucina.
        Assert.Equal((int)cats["Cucina"]["id"]!, (int)cats["Tazze"]["parent"]!);
        Assert.NotNull(cats["Casa"]["image"]);
        // The category mapping table records Tazze's shop id for ERP category 3.
        Assert.Equal((int)cats["Tazze"]["id"]!, WooId("ALVERO_E2C_CAT_WOO", "ID_CAT", 3));

        // The plain article and the one with variants; a second run updates the article moved to
        // another category and leaves the unchanged one alone.
        var firstRunRequests = 0;
        try
        {
            // Both runs make the same checks. Only the expected category of article 1001 differs,
            // because between the runs its ERP category is changed to 4, Abbigliamento.
            for (var run = 1; run <= 2; run++)
            {
                var products = (await shop.GetAsync("wc/v3/products")).AsArray().ToDictionary(p => p!["sku"]!.ToString(), p => p!);
                Assert.Equal(["1001", "1002"], products.Keys.Order());
                var (tazza, maglia) = (products["1001"], products["1002"]);
                // Price, stock, tax class, category and image count of the plain article, compared
                // as one tuple.
                Assert.Equal(("12.5", 8, "iva-22", (int)cats[run == 1 ? "Tazze" : "Abbigliamento"]["id"]!, 1), (tazza["regular_price"]!.ToString(), (int)tazza["stock_quantity"]!, tazza["tax_class"]!.ToString(), (int)tazza["categories"]![0]!["id"]!, tazza["images"]!.AsArray().Count));
                Assert.Equal((int)tazza["id"]!, WooId("ALVERO_E2C_AAA_WOO", "ID_AAA", 1));
                var variations = (await shop.GetAsync($"wc/v3/products/{maglia["id"]}/variations")).AsArray();
                // Each variation reads as sku:price:stock; the two variants belong to ERP articles
                // 3 and 4.
                Assert.Equal(["1003:25:5", "1004:27:2"], variations.Select(v => $"{v!["sku"]}:{v["regular_price"]}:{v["stock_quantity"]}"));
                // WOO_IDV holds each variation's shop id, and the variants' WOO_ID holds the
                // parent product id.
                Assert.Equal(variations.Select(v => (object?)(int)v!["id"]!), Erp1("SELECT WOO_IDV FROM ALVERO_E2C_AAA_WOO WHERE ID_AAA IN (3, 4) AND WOO_ID = @p0 ORDER BY ID_AAA", (int)maglia["id"]!));
                if (run == 1)
                {
                    Erp("UPDATE AAA SET ID_CAT = 4 WHERE ID_AAA = 1");
                    // The number of requests logged so far is saved, so that the second run's
                    // requests can be picked out.
                    firstRunRequests = shop.Requests.Count;
                    await ShowUIAsync(alvero);
                }
                else
                    Assert.Equal([(int)tazza["id"]!], shop.Requests.Skip(firstRunRequests).Select(r => Regex.Match(r, @" PUT \S+/products/(\d+) ")).Where(m => m.Success).Select(m => int.Parse(m.Groups[1].Value)));
            }
        }
        finally
        {
            // Restores article 1's category for the other tests.
            Erp("UPDATE AAA SET ID_CAT = 3 WHERE ID_AAA = 1");
        }

        // On the next start, a category image changed since is uploaded again and the category
        // linked to the upload.
        var casaImage = Path.Combine(TestEvoRoot.Root, "Az0", "Img", "CAT1.png");
        var casaImageTime = File.GetLastWriteTimeUtc(casaImage);
        // Setting the write time one minute ahead makes the image newer than its last upload.
        File.SetLastWriteTimeUtc(casaImage, DateTime.UtcNow.AddMinutes(1));
        try
        {
            // The restart talks to the same shop process, so the earlier categories and uploads
            // are still there.
            await using var again = await StartAsync();
            await ShowUIAsync(again);
        }
        finally
        {
            File.SetLastWriteTimeUtc(casaImage, casaImageTime);
        }
        // The Casa category's image id must name a media item the shop holds.
        var casaImageId = (int)(await shop.GetAsync("wc/v3/products/categories")).AsArray().Single(c => c!["name"]!.ToString() == "Casa")!["image"]!["id"]!;
        Assert.Contains(casaImageId, (await shop.GetAsync("wp/v2/media")).AsArray().Select(m => (int)m!["id"]!));
        // After repeated runs there is still a single iva-22 tax class and there are four
        // categories, so nothing was created twice.
        Assert.Single((await shop.GetAsync("wc/v3/taxes/classes")).AsArray(), c => c!["slug"]!.ToString() == "iva-22");
        Assert.Equal(4, (await shop.GetAsync("wc/v3/products/categories")).AsArray().Count);
    }

    [Fact]
    public async Task Upsert_CreatesOrUpdatesOneEntity_NotWhenItsCategoryIsUnpublished()
    {
        await using var shop = await TestWooShop.StartAsync();
        await using var alvero = await StartAsync();
        try
        {
            // Category 4 is renamed in the ERP and only that category is upserted; the shop then
            // lists just that one category, under its new name.
            Erp("UPDATE CAT_DES SET D_BREVE = @p0 WHERE ID_CAT = 4", "Moda");
            await alvero.SendAsync(Commerce + "UpsertCategoria", """{"idCategoria":4}""");
            Assert.Equal(["Moda"], (await shop.GetAsync("wc/v3/products/categories")).AsArray().Select(c => c!["name"]!.ToString()));

            // An article with no VAT code is published without a tax class.
            Erp("UPDATE LISTINI_AAA SET LISTINO = @p0 WHERE ID_AAA = 1 AND ID_LISTINO = 1", 13.9m);
            Erp("UPDATE AAA SET ID_IVA = NULL WHERE ID_AAA = 1");
            await alvero.SendAsync(Commerce + "UpsertArticolo", """{"idArticolo":1}""");
            // Article 5 is sent as well, yet the shop ends up holding only one product.
            await alvero.SendAsync(Commerce + "UpsertArticolo", """{"idArticolo":5}""");
            var product = (await shop.GetAsync("wc/v3/products")).AsArray().Single()!;
            // Without a VAT code the product's tax status is none.
            Assert.Equal(("1001", "13.9", "none"), (product["sku"]!.ToString(), product["regular_price"]!.ToString(), product["tax_status"]!.ToString()));
        }
        finally
        {
            // Restores the sample VAT code, category name and price.
            Erp("UPDATE AAA SET ID_IVA = 1 WHERE ID_AAA = 1");
            Erp("UPDATE CAT_DES SET D_BREVE = @p0 WHERE ID_CAT = 4", "Abbigliamento");
            Erp("UPDATE LISTINI_AAA SET LISTINO = @p0 WHERE ID_AAA = 1 AND ID_LISTINO = 1", 12.5m);
        }
    }

    [Fact]
    public async Task Delete_TrashesProductsNoLongerExported_AndKeepsTheCategory()
    {
        await using var shop = await TestWooShop.StartAsync();
        await using var alvero = await StartAsync();
        await ShowUIAsync(alvero);
        // Shop ids of the plain article 1 and of article 2, the parent of the variants, captured
        // before anything is deleted.
        var (tazza, maglia) = (WooId("ALVERO_E2C_AAA_WOO", "ID_AAA", 1), WooId("ALVERO_E2C_AAA_WOO", "ID_AAA", 2));
        try
        {
            // Article 1 is excluded from e-commerce and then deleted. Its product goes to trash
            // and its mapping row's RM becomes 1, while the other product stays published.
            Erp("UPDATE AAA SET ESCLUDI_EC = 1 WHERE ID_AAA = 1");
            await alvero.SendAsync(Commerce + "DeleteArticolo", """{"idArticolo":1}""");
            Assert.Equal("trash", (await shop.GetAsync($"wc/v3/products/{tazza}"))["status"]!.ToString());
            Assert.Equal("1", Erp1("SELECT RM FROM ALVERO_E2C_AAA_WOO WHERE ID_AAA = 1").Single());
            Assert.Equal("publish", (await shop.GetAsync($"wc/v3/products/{maglia}"))["status"]!.ToString());

            // A variant no longer exported takes only its variation out of the product.
            Erp("UPDATE AAA SET ESCLUDI_EC = 1 WHERE ID_AAA = 3");
            await alvero.SendAsync(Commerce + "DeleteArticolo", """{"idArticolo":3}""");
            Assert.Equal("publish", (await shop.GetAsync($"wc/v3/products/{maglia}"))["status"]!.ToString());
            // The excluded variant's variation is made private rather than trashed.
            Assert.Equal(["1003:private", "1004:publish"], (await shop.GetAsync($"wc/v3/products/{maglia}/variations")).AsArray().Select(v => $"{v!["sku"]}:{v["status"]}").Order());

            // Once CAT1 is cleared on category 4, deleting that category trashes the product in
            // it, but the shop category itself remains.
            Erp("UPDATE CAT SET CAT1 = 0 WHERE ID_CAT = 4");
            await alvero.SendAsync(Commerce + "DeleteCategoria", """{"idCategoria":4}""");
            Assert.Equal("trash", (await shop.GetAsync($"wc/v3/products/{maglia}"))["status"]!.ToString());
            Assert.Contains("Abbigliamento", (await shop.GetAsync("wc/v3/products/categories")).AsArray().Select(c => c!["name"]!.ToString()));
        }
        finally
        {
            // Clears the exclusion flags and restores the category flag.
            Erp("UPDATE AAA SET ESCLUDI_EC = 0 WHERE ID_AAA IN (1, 3)");
            Erp("UPDATE CAT SET CAT1 = 1 WHERE ID_CAT = 4");
        }
    }

    [Fact]
    public async Task ShowAdvUI_OpensTheShopIni_AndAWrongPasswordFailsTheJobOnly()
    {
        // The stubs folder is put first on PATH, and XDG_OPEN_LOG names the log where each file
        // the opener is asked to open ends up as one line.
        var log = Path.Combine(TestEvoRoot.Root, "xdg-open.log");
        var path = $"{Path.Combine(TestEvoRoot.RepoRoot, "stubs")}:{Environment.GetEnvironmentVariable("PATH")}";
        await using var shop = await TestWooShop.StartAsync();
        await using var alvero = await StartAsync(("PATH", path), ("XDG_OPEN_LOG", log));
        // The editor runs on its own: wait for the n-th file it records.
        async Task<string[]> OpenedAsync(int n)
        {
            // Polls up to 100 times at 100 ms intervals, about ten seconds, then returns whatever
            // the log holds, so a failing assertion shows the actual content.
            for (var i = 0; i < 100 && (!File.Exists(log) || File.ReadAllLines(log).Length < n); i++)
                await Task.Delay(100);
            return File.ReadAllLines(log);
        }
        try
        {
            await alvero.SendAsync(Commerce + "ShowAdvUI", """{"idNegozio":1}""");
            // After ShowAdvUI the INI file exists and starts with a [CalvoVo] section.
            Assert.Equal([Ini], await OpenedAsync(1));
            Assert.StartsWith("[CalvoVo]", File.ReadAllText(Ini));

            // The ERP row's password is changed so that connecting to the shop fails.
            Erp("UPDATE ECOMMERCE SET HOSTPASSWORD = @p0 WHERE ID_ECOMMERCE = 1", "wrong");
            // The connection dialog offers Retry and Cancel: the stand-in UI answers Cancel, which aborts the job.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => ShowUIAsync(alvero));
            // The program still serves the next job after the cancelled one, and no product
            // reached the shop.
            await alvero.SendAsync(Commerce + "ShowAdvUI", """{"idNegozio":1}""");
            Assert.Equal([Ini, Ini], await OpenedAsync(2));
            Assert.Empty((await shop.GetAsync("wc/v3/products")).AsArray());
        }
        finally
        {
            // Restores the sample password and removes the INI file the job created.
            Erp("UPDATE ECOMMERCE SET HOSTPASSWORD = @p0 WHERE ID_ECOMMERCE = 1", "woo-secret");
            File.Delete(Ini);
        }
    }

    [Fact]
    public async Task CollectOrdini_StoresOrdersWithTheirArticles_UpdatesThem_AndMapOrdineKeepsDocumentsUnique()
    {
        await using var shop = await TestWooShop.StartAsync();
        await using var alvero = await StartAsync();
        // Order rows are cleared first, so only this test's orders are present and the callback
        // count matches them.
        Erp("DELETE FROM ALVERO_E2C_ORDROW");
        Erp("DELETE FROM ALVERO_E2C_ORD");
        await ShowUIAsync(alvero);
        var (tazza, maglia) = (WooId("ALVERO_E2C_AAA_WOO", "ID_AAA", 1), WooId("ALVERO_E2C_AAA_WOO", "ID_AAA", 2));
        var variation = Erp1("SELECT WOO_IDV FROM ALVERO_E2C_AAA_WOO WHERE ID_AAA = 3").Single();
        // Two orders: the first with two of the plain article and one of variant 3, the second
        // with a single plain article.
        var first = await shop.SendAsync("POST", "wc/v3/orders", $$"""{"status":"processing","billing":{"first_name":"Mario","last_name":"Rossi","country":"IT"},"line_items":[{"product_id":{{tazza}},"quantity":2},{"product_id":{{maglia}},"variation_id":{{variation}},"quantity":1}]}""");
        await shop.SendAsync("POST", "wc/v3/orders", $$"""{"billing":{"first_name":"Anna","last_name":"Bianchi"},"line_items":[{"product_id":{{tazza}},"quantity":1}]}""");

        await alvero.SendAsync(Commerce + "CollectOrdini");
        // One callback per collected order.
        Assert.Equal(2, alvero.Callbacks.Count);
        var rows = Erp("SELECT o.RID, r.ID_AAA, r.ID_IVA, r.QTA FROM QEWH_E2C_ORDROW r JOIN QEWH_E2C_ORD o ON o.ID = r.ID_PARENT ORDER BY o.RID, r.POS");
        // Each string is RID:article:VAT:quantity; the variation line maps back to ERP article 3.
        Assert.Equal(["1:1:1:2", "1:3:1:1", "2:1:1:1"], rows.Select(r => $"{r[0]}:{r[1]}:{r[2]}:{Convert.ToInt32(r[3])}"));
        var ids = Erp1("SELECT ID FROM ALVERO_E2C_ORD ORDER BY RID");
        // The callbacks carry the ERP order ids.
        Assert.Equal(ids.Select(id => $$"""{"idOrdine":{{id}}}""").Order(), alvero.Callbacks.Order());

        // Changes the quantity of the first order's first line to 5 in the shop.
        await shop.SendAsync("PUT", $"wc/v3/orders/{first["id"]}", $$"""{"line_items":[{"id":{{first["line_items"]![0]!["id"]}},"quantity":5}]}""");
        await alvero.SendAsync(Commerce + "CollectOrdini");
        // The next collect updates that row in place, and the order ids stay the same, so no order
        // was inserted again.
        Assert.Equal(["1:1:5", "1:3:1", "2:1:1"], Erp("SELECT o.RID, r.ID_AAA, r.QTA FROM ALVERO_E2C_ORDROW r JOIN ALVERO_E2C_ORD o ON o.ID = r.ID_PARENT ORDER BY o.RID, r.POS").Select(r => $"{r[0]}:{r[1]}:{Convert.ToInt32(r[2])}"));
        Assert.Equal(ids, Erp1("SELECT ID FROM ALVERO_E2C_ORD ORDER BY RID"));

        // Mapping the first order to document 100 stores it. Mapping the second order to the same
        // document fails the request and leaves that order unmapped, and a later collect still
        // runs.
        await alvero.SendAsync(Commerce + "MapOrdine", $$"""{"idOrdine":{{ids[0]}},"idDocMast":100}""");
        Assert.Equal(100, Erp1("SELECT ID_DOCMAST FROM ALVERO_E2C_ORD WHERE ID = @p0", ids[0]!).Single());
        await Assert.ThrowsAsync<SetcRequestFailedException>(() => alvero.SendAsync(Commerce + "MapOrdine", $$"""{"idOrdine":{{ids[1]}},"idDocMast":100}"""));
        Assert.Null(Erp1("SELECT ID_DOCMAST FROM ALVERO_E2C_ORD WHERE ID = @p0", ids[1]!).Single());
        await alvero.SendAsync(Commerce + "CollectOrdini");
    }

    [Fact]
    public async Task Paging_ReadsEveryPage_OfTheShopIniMaxPerPage()
    {
        await using var shop = await TestWooShop.StartAsync();
        // MaxPerPage=1 in the shop INI makes each read return one order per page.
        File.WriteAllText(Ini, "[WooCommerce]\nMaxPerPage=1\n");
        try
        {
            await using var alvero = await StartAsync();
            for (var i = 0; i < 3; i++)
                await shop.SendAsync("POST", "wc/v3/orders", """{"line_items":[]}""");
            await alvero.SendAsync(Commerce + "CollectOrdini");
            Assert.Equal(3, alvero.Callbacks.Count);
            // The logged order reads all ask for per_page=1, and one of them reaches page 3, so
            // all three pages were read.
            var reads = shop.Requests.Where(r => r.Contains("GET") && r.Contains("/orders")).ToList();
            Assert.All(reads, r => Assert.Contains("per_page=1&", r));
            Assert.Contains(reads, r => r.Contains("page=3"));
        }
        finally
        {
            File.Delete(Ini);
        }
    }

    [Fact]
    public async Task ShowUI_CreatesAgain_WhatIsMappedButMissingInTheShop()
    {
        await using var shop = await TestWooShop.StartAsync();
        await using var alvero = await StartAsync();
        await ShowUIAsync(alvero);
        var tazza = WooId("ALVERO_E2C_AAA_WOO", "ID_AAA", 1);
        // force=true deletes the product outright instead of trashing it, so the mapping is left
        // pointing at an id the shop no longer has.
        await shop.SendAsync("DELETE", $"wc/v3/products/{tazza}?force=true");
        await ShowUIAsync(alvero);
        var again = (await shop.GetAsync("wc/v3/products")).AsArray().Single(p => p!["sku"]!.ToString() == "1001")!;
        // ShowUI created a new product with a new id and moved the mapping to it.
        Assert.NotEqual(tazza, (int)again["id"]!);
        Assert.Equal((int)again["id"]!, WooId("ALVERO_E2C_AAA_WOO", "ID_AAA", 1));
    }
}

/// <summary>
/// The WooCommerce stand-in (stubs/WooShop) on a free port, with the sample shop's URL pointed at it.
/// </summary>
internal sealed class TestWooShop : IAsyncDisposable
{
    private readonly Process _process;
    private readonly HttpClient _http;

    /// <summary>
    /// One line per request logged by the shop process, added from the output event under a lock on
    /// the list.
    /// </summary>
    public readonly List<string> Requests = [];

    private TestWooShop(int port)
    {
        // The stub's build output is found by swapping tests/ALVERO.Tests for stubs/WooShop in
        // this test's output path, so both projects must share the same output layout.
        var dll = Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("tests", "ALVERO.Tests"), Path.Combine("stubs", "WooShop")), "WooShop.dll");
        _process = Process.Start(new ProcessStartInfo("dotnet", [dll, "--urls", $"http://127.0.0.1:{port}"]) { RedirectStandardOutput = true })!;
        // Only lines containing Request starting are kept; the PUT check in the ShowUI test
        // matches their space-separated method and path.
        _process.OutputDataReceived += (_, e) => { if (e.Data?.Contains("Request starting") == true) lock (Requests) Requests.Add(e.Data); };
        _process.BeginOutputReadLine();
        _http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/wp-json/") };
        // Every request carries HTTP Basic credentials.
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String("alvero:woo-secret"u8.ToArray()));
    }

    public static async Task<TestWooShop> StartAsync()
    {
        // Root is read here only for the side effect of touching TestEvoRoot before the shop and
        // database are used.
        _ = TestEvoRoot.Root;
        // Port 0 lets the OS pick a free port. The listener is stopped again so the shop process
        // can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var shop = new TestWooShop(port);
        // Polls system_status every 100 ms until the process answers; after about 100 failed tries
        // the HttpRequestException reaches the caller.
        for (var i = 0; ; i++)
            try { await shop.GetAsync("wc/v3/system_status"); break; }
            catch (HttpRequestException) when (i < 100) { await Task.Delay(100); }
        using var connection = new FbConnection(TestFirebird.ConnectionStringFor("Az0Dati"));
        connection.Open();
        // Points the sample shop row at this process, so the program's shop jobs reach it.
        using var command = new FbCommand("UPDATE ECOMMERCE SET SHOPURL = @url WHERE ID_ECOMMERCE = 1", connection);
        command.Parameters.AddWithValue("@url", $"http://127.0.0.1:{port}/");
        command.ExecuteNonQuery();
        return shop;
    }

    /// <summary>
    /// Appends per_page=100 after ? or &amp;, depending on whether the path already has a query, so
    /// test listings fit in one page.
    /// </summary>
    public async Task<JsonNode> GetAsync(string path) => await SendAsync("GET", path + (path.Contains('?') ? "&" : "?") + "per_page=100");

    public async Task<JsonNode> SendAsync(string method, string path, string? json = null)
    {
        using var request = new HttpRequestMessage(new HttpMethod(method), path) { Content = json is null ? null : new StringContent(json, Encoding.UTF8, "application/json") };
        using var response = await _http.SendAsync(request);
        // A non-success status throws, so a test fails at the call that caused it.
        response.EnsureSuccessStatusCode();
        return JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
    }

    public async ValueTask DisposeAsync()
    {
        // The process is killed and awaited before the client is disposed.
        _process.Kill();
        await _process.WaitForExitAsync();
        _process.Dispose();
        _http.Dispose();
    }
}
