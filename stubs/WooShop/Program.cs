// [WooShop] A stand-in for a WooCommerce shop's REST API (with WordPress media upload), not the real
// shop: it serves only the endpoints and fields ALVERO's WooShopClient uses, keeping the shop in memory.
// The shop's time zone is UTC, so local dates equal the _gmt ones.
// Run: dotnet run --project stubs/WooShop -- --urls http://127.0.0.1:8780 [--user U --password P --orders FILE --language it_IT --currency EUR]
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Net.Http.Headers;

var builder = WebApplication.CreateBuilder(args);
var cfg = builder.Configuration;
if (cfg["urls"] is null) builder.WebHost.UseUrls("http://127.0.0.1:8780");
var app = builder.Build();
var inv = CultureInfo.InvariantCulture;
var jso = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
string currency = cfg["currency"] ?? "EUR", auth = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{cfg["user"] ?? "alvero"}:{cfg["password"] ?? "woo-secret"}"));
var gate = new object();
Dictionary<int, JsonObject> taxes = [], cats = [], products = [], variations = [], media = [], orders = [];
var classes = new List<JsonObject> { new() { ["slug"] = "standard", ["name"] = "Standard rate" } };
var files = new Dictionary<string, (byte[] Data, string Mime)>();
var lastId = new Dictionary<object, int>();
int metaId = 0, itemId = 0;
string[] orderStatuses = ["pending", "processing", "on-hold", "completed", "cancelled", "refunded", "failed", "trash"];
string[] orderTotals = ["discount_total", "discount_tax", "shipping_total", "shipping_tax", "cart_tax", "total_tax", "total"];
if (cfg["orders"] is { } ordersFile)
    foreach (var o in JsonNode.Parse(File.ReadAllText(ordersFile))!.AsArray()) SaveOrder(null, o!.AsObject());

app.Use(async (c, next) => {
    // Only this exact Basic header passes. WooCommerce also takes its consumer key and secret as
    // query parameters over HTTPS, and those get 401 here.
    var h = c.Request.Headers.Authorization.ToString();
    if (!c.Request.Path.StartsWithSegments("/wp-json") || h == auth) await next(c);
    else if (h.StartsWith("Basic ")) await Err(401, "woocommerce_rest_authentication_error", "Invalid username or password.").ExecuteAsync(c);
    else await Err(401, "woocommerce_rest_cannot_view", "Sorry, you cannot list resources.").ExecuteAsync(c);
});

// The version, the server_info and the empty active_plugins list are fixed here, where WooCommerce
// reports the installed versions and plugins. number_of_decimals is always 2, and language comes
// from --language.
Map("GET", "wc/v3/system_status", (c, _) => new JsonObject {
    ["environment"] = new JsonObject {
        ["home_url"] = B(c), ["site_url"] = B(c), ["version"] = "stand-in", ["server_info"] = "WooShop stand-in",
        ["language"] = cfg["language"] ?? "it_IT", ["wp_debug_mode"] = false,
        ["max_upload_size"] = c.Features.Get<IHttpMaxRequestBodySizeFeature>()?.MaxRequestBodySize ?? 0,
    },
    ["active_plugins"] = new JsonArray(),
    ["settings"] = new JsonObject { ["currency"] = currency, ["number_of_decimals"] = 2 },
    ["security"] = new JsonObject { ["secure_connection"] = c.Request.IsHttps, ["hide_errors"] = true },
});

// Tax classes and rates
Map("GET", "wc/v3/taxes/classes", (c, _) => Page(c, classes, k => RClass(c, k)));
Map("POST", "wc/v3/taxes/classes", (c, raw) => {
    var name = S(Body(raw)["name"]).Trim();
    if (name == "") throw new WooErr(400, "rest_missing_callback_param", "Missing parameter(s): name");
    var k = new JsonObject { ["slug"] = Slug(name), ["name"] = name };
    if (classes.Any(x => S(x["slug"]) == S(k["slug"]) || S(x["name"]) == name)) throw new WooErr(400, "tax_class_exists", "Tax class already exists");
    classes.Add(k); c.Response.StatusCode = 201;
    return RClass(c, k);
});
Map("DELETE", "wc/v3/taxes/classes/{slug}", (c, _) => {
    var k = classes.Skip(1).FirstOrDefault(x => S(x["slug"]) == (string?)c.Request.RouteValues["slug"]) ?? throw NotFound("woocommerce_rest_invalid_id", "Invalid resource id.");
    Force(c);
    classes.Remove(k);
    foreach (var t in taxes.Values.Where(t => S(t["class"]) == S(k["slug"])).ToList()) taxes.Remove(I(t["id"]));
    return RClass(c, k);
});
// The class query parameter is ignored, so every rate is listed, whereas WooCommerce filters the
// list by it.
Map("GET", "wc/v3/taxes", (c, _) => Page(c, taxes.Values.OrderBy(t => I(t["order"])).ThenBy(t => I(t["id"])), t => RTax(c, t)));
Map("POST", "wc/v3/taxes", (c, raw) => { c.Response.StatusCode = 201; return RTax(c, SaveTax(null, Body(raw))); });
Map("GET", "wc/v3/taxes/{id:int}", (c, _) => RTax(c, Tax(c)));
Map("PUT", "wc/v3/taxes/{id:int}", (c, raw) => RTax(c, SaveTax(Tax(c), Body(raw))));
Map("DELETE", "wc/v3/taxes/{id:int}", (c, _) => { var t = Tax(c); Force(c); taxes.Remove(I(t["id"])); return RTax(c, t); });

// Categories
Map("GET", "wc/v3/products/categories", (c, _) => {
    var q = c.Request.Query;
    IEnumerable<JsonObject> l = cats.Values;
    if (q.ContainsKey("parent")) { var pa = int.TryParse(q["parent"], out var x) ? x : throw Invalid("parent"); l = l.Where(k => I(k["parent"]) == pa); }
    if (q["search"].ToString() is { Length: > 0 } se)
        l = l.Where(k => S(k["name"]).Contains(se, StringComparison.OrdinalIgnoreCase) || S(k["slug"]).Contains(se, StringComparison.OrdinalIgnoreCase));
    return Page(c, l.OrderBy(k => S(k["name"]), StringComparer.OrdinalIgnoreCase).ThenBy(k => I(k["id"])), k => RCat(c, k));
});
Map("POST", "wc/v3/products/categories", (c, raw) => { c.Response.StatusCode = 201; return RCat(c, SaveCat(null, Body(raw))); });
Map("GET", "wc/v3/products/categories/{id:int}", (c, _) => RCat(c, Cat(c)));
Map("PUT", "wc/v3/products/categories/{id:int}", (c, raw) => RCat(c, SaveCat(Cat(c), Body(raw))));
Map("DELETE", "wc/v3/products/categories/{id:int}", (c, _) => {
    var k = Cat(c);
    Force(c); var r = RCat(c, k);
    foreach (var x in cats.Values.Where(x => I(x["parent"]) == I(k["id"]))) x["parent"] = I(k["parent"]);
    cats.Remove(I(k["id"]));
    return r;
});

// Products and variations
Map("GET", "wc/v3/products", (c, _) => {
    var q = c.Request.Query;
    // Only sku and category filter the list here, and trashed products never show. Other
    // WooCommerce filters such as search, status or type are ignored.
    IEnumerable<JsonObject> l = products.Values.Where(p => S(p["status"]) != "trash");
    if (q.ContainsKey("sku")) { var skus = q["sku"].ToString().Split(','); l = l.Where(p => skus.Contains(S(p["sku"]))); }
    if (q.ContainsKey("category")) {
        var tree = new HashSet<int> { int.TryParse(q["category"], out var root) ? root : throw Invalid("category") };
        for (var grew = true; grew;) { grew = false; foreach (var k in cats.Values) if (tree.Contains(I(k["parent"])) && tree.Add(I(k["id"]))) grew = true; }
        l = l.Where(p => p["categories"]!.AsArray().Any(x => tree.Contains(I(x?["id"]))));
    }
    return Page(c, l.OrderByDescending(p => I(p["id"])), p => RProd(c, p));
});
Map("POST", "wc/v3/products", (c, raw) => { c.Response.StatusCode = 201; return RProd(c, SaveProd(null, Body(raw))); });
Map("GET", "wc/v3/products/{id:int}", (c, _) => RProd(c, Prod(c)));
Map("PUT", "wc/v3/products/{id:int}", (c, raw) => RProd(c, SaveProd(Prod(c), Body(raw))));
Map("DELETE", "wc/v3/products/{id:int}", (c, _) => {
    var p = Prod(c);
    int id = I(p["id"]);
    if (!Forced(c)) {
        if (S(p["status"]) == "trash") throw new WooErr(410, "woocommerce_rest_already_trashed", "The product has already been deleted.");
        p["status"] = "trash";
        return RProd(c, p);
    }
    var r = RProd(c, p);
    products.Remove(id);
    foreach (var v in variations.Values.Where(v => I(v["parent_id"]) == id).ToList()) variations.Remove(I(v["id"]));
    return r;
});
Map("GET", "wc/v3/products/{id:int}/variations", (c, _) => {
    var id = I(Prod(c)["id"]);
    return Page(c, variations.Values.Where(v => I(v["parent_id"]) == id).OrderBy(v => I(v["id"])), v => RVar(c, v));
});
Map("POST", "wc/v3/products/{id:int}/variations", (c, raw) => { c.Response.StatusCode = 201; return RVar(c, SaveVar(Prod(c), null, Body(raw))); });
Map("GET", "wc/v3/products/{id:int}/variations/{vid:int}", (c, _) => RVar(c, Var(c)));
Map("PUT", "wc/v3/products/{id:int}/variations/{vid:int}", (c, raw) => RVar(c, SaveVar(Prod(c), Var(c), Body(raw))));
Map("DELETE", "wc/v3/products/{id:int}/variations/{vid:int}", (c, _) => { var v = Var(c); Force(c); var r = RVar(c, v); variations.Remove(I(v["id"])); return r; });

// Orders: HEAD/GET as the client reads them; POST and PUT put and change a shopper's order in the shop
Map("GET,HEAD", "wc/v3/orders", (c, _) => {
    var q = c.Request.Query;
    DateTime? Q(string k) => q.ContainsKey(k) ? (TryDt(q[k], out var d) ? d : throw Invalid(k)) : null;
    var st = (q.ContainsKey("status") ? q["status"].ToString() : "any").Split(',');
    DateTime? af = Q("after"), bf = Q("before"), ma = Q("modified_after"), mb = Q("modified_before");
    // Only status and the four date filters apply here. Other WooCommerce order filters such as
    // customer, product or search are ignored.
    var l = orders.Values.Where(o => st.Contains(S(o["status"])) || st.Contains("any") && S(o["status"]) != "trash")
        .Where(o => { var cr = Dt(o["date_created_gmt"]); var md = Dt(o["date_modified_gmt"]); return !(cr <= af) && !(cr >= bf) && !(md <= ma) && !(md >= mb); })
        .OrderByDescending(o => S(o["date_created_gmt"])).ThenByDescending(o => I(o["id"]));
    return Page(c, l, o => ROrder(c, o));
});
Map("POST", "wc/v3/orders", (c, raw) => { c.Response.StatusCode = 201; return ROrder(c, SaveOrder(null, Body(raw))); });
Map("PUT", "wc/v3/orders/{id:int}", (c, raw) =>
    ROrder(c, SaveOrder(orders.GetValueOrDefault(RV(c)) ?? throw NotFound("woocommerce_rest_shop_order_invalid_id", "Invalid ID."), Body(raw))));

// WordPress media
Map("GET", "wp/v2/media", (c, _) => Page(c, media.Values.OrderByDescending(m => I(m["id"])), m => RMedia(c, m)));
Map("POST", "wp/v2/media", (c, raw) => {
    if (raw.Length == 0) throw new WooErr(400, "rest_upload_no_data", "No data supplied.");
    if (string.IsNullOrEmpty(c.Request.ContentType)) throw new WooErr(400, "rest_upload_no_content_type", "No Content-Type supplied.");
    ContentDispositionHeaderValue.TryParse(c.Request.Headers.ContentDisposition.ToString(), out var cd);
    var fn = Path.GetFileName(HeaderUtilities.RemoveQuotes(cd is null ? default : cd.FileNameStar.HasValue ? cd.FileNameStar : cd.FileName).ToString());
    if (fn == "") throw new WooErr(400, "rest_upload_no_content_disposition", "No Content-Disposition supplied.");
    var ext = Path.GetExtension(fn).ToLowerInvariant();
    // Only these image types are accepted here. WordPress also takes other allowed types such as
    // PDF or Office documents, which get this 500 error in this stub.
    var mime = ext switch {
        ".jpg" or ".jpeg" or ".jpe" => "image/jpeg", ".png" => "image/png", ".gif" => "image/gif", ".bmp" => "image/bmp", ".webp" => "image/webp",
        _ => throw new WooErr(500, "rest_upload_sideload_error", "Sorry, you are not allowed to upload this file type."),
    };
    var stem = Regex.Replace(Path.GetFileNameWithoutExtension(fn), @"[^\w.-]+", "-").Trim('-', '.');
    if (stem == "") stem = "unnamed-file";
    var dir = DateTime.UtcNow.ToString("yyyy/MM", inv);
    var file = $"{dir}/{stem}{ext}";
    for (var n = 1; files.ContainsKey(file); n++) file = $"{dir}/{stem}-{n}{ext}";
    files[file] = (raw, mime);
    var now = Now();
    var m = new JsonObject {
        ["date_gmt"] = now, ["modified_gmt"] = now, ["slug"] = Unique(Slug(Path.GetFileNameWithoutExtension(file)), media.Values.Select(x => S(x["slug"]))),
        ["title"] = Path.GetFileNameWithoutExtension(file), ["alt_text"] = "", ["mime_type"] = mime, ["file"] = file, ["filesize"] = raw.Length,
    };
    Add(media, m); c.Response.StatusCode = 201;
    return RMedia(c, m);
});
Map("DELETE", "wp/v2/media/{id:int}", (c, _) => {
    var m = media.GetValueOrDefault(RV(c)) ?? throw NotFound("rest_post_invalid_id", "Invalid post ID.");
    Force(c, "rest_trash_not_supported");
    var r = new JsonObject { ["deleted"] = true, ["previous"] = RMedia(c, m) };
    media.Remove(I(m["id"])); files.Remove(S(m["file"]));
    return r;
});
app.MapGet("/wp-content/uploads/{**file}", (string file) => { lock (gate) return files.TryGetValue(file, out var f) ? Results.Bytes(f.Data, f.Mime) : Results.NotFound(); });
// Any route or method not mapped above, such as GET or DELETE of a single order, gets
// rest_no_route here, while WooCommerce serves it.
app.MapFallback("/wp-json/{**rest}", () => Err(404, "rest_no_route", "No route was found matching the URL and request method."));
app.Run();

// ---- plumbing
void Map(string verbs, string path, Func<HttpContext, byte[], JsonNode?> f) =>
    app.MapMethods("/wp-json/" + path, verbs.Split(','), async (HttpContext c) => {
        using var ms = new MemoryStream();
        await c.Request.Body.CopyToAsync(ms);
        lock (gate)
            try { return Results.Content(f(c, ms.ToArray())?.ToJsonString(jso), "application/json; charset=UTF-8"); }
            catch (WooErr e) { return Err(e.Status, e.Code, e.Message); }
    });
IResult Err(int st, string code, string msg) => Results.Content(new JsonObject { ["code"] = code, ["message"] = msg, ["data"] = new JsonObject { ["status"] = st } }.ToJsonString(jso), "application/json; charset=UTF-8", null, st);
WooErr NotFound(string code, string msg) => new(404, code, msg);
WooErr Invalid(string p) => new(400, "rest_invalid_param", $"Invalid parameter(s): {p}");
JsonObject Body(byte[] raw) {
    try { return raw.Length == 0 ? [] : JsonNode.Parse(raw) as JsonObject ?? throw new JsonException(); }
    catch (JsonException) { throw new WooErr(400, "rest_invalid_json", "Invalid JSON body passed."); }
}
JsonArray Page<T>(HttpContext c, IEnumerable<T> all, Func<T, JsonNode> render) {
    int Q(string k, int def) => !c.Request.Query.ContainsKey(k) ? def : int.TryParse(c.Request.Query[k], out var v) ? v : -1;
    int per = Q("per_page", 10), page = Q("page", 1);
    if (per is < 1 or > 100) throw Invalid("per_page");
    if (page < 1) throw Invalid("page");
    var list = all.ToList();
    var pages = (list.Count + per - 1) / per;
    if (page > pages && list.Count > 0) throw new WooErr(400, "rest_post_invalid_page_number", "The page number requested is larger than the number of pages available.");
    (c.Response.Headers["X-WP-Total"], c.Response.Headers["X-WP-TotalPages"]) = ($"{list.Count}", $"{pages}");
    return Arr(list.Skip((page - 1) * per).Take(per).Select(render));
}
void Force(HttpContext c, string code = "woocommerce_rest_trash_not_supported") {
    if (!Forced(c)) throw new WooErr(501, code, "Resource does not support trashing. Set 'force' to 'true' to delete.");
}
bool Forced(HttpContext c) => c.Request.Query["force"].ToString() is "true" or "1";
int RV(HttpContext c, string k = "id") => int.Parse((string)c.Request.RouteValues[k]!);
string B(HttpContext c) => $"{c.Request.Scheme}://{c.Request.Host}";
string Now() => DateTime.UtcNow.ToString("s", inv);
bool TryDt(string? s, out DateTime d) => DateTime.TryParse(s, inv, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out d);
DateTime Dt(JsonNode? n) => TryDt(S(n), out var d) ? d : default;
int I(JsonNode? n) => n is JsonValue v && v.TryGetValue<int>(out var i) ? i : int.TryParse(n?.ToString(), out i) ? i : 0;
decimal Dec(JsonNode? n) => n is JsonValue v && v.TryGetValue<decimal>(out var d) ? d : decimal.TryParse(n?.ToString(), NumberStyles.Float, inv, out d) ? d : 0;
string S(JsonNode? n) => n?.ToString() ?? "";
JsonNode? C(JsonNode? n) => n?.DeepClone();
JsonArray Arr(IEnumerable<JsonNode?> xs) => new(xs.ToArray());
string Money(decimal d) => Math.Round(d, 2, MidpointRounding.AwayFromZero).ToString("F2", inv);
void Add(Dictionary<int, JsonObject> d, JsonObject o) { var id = lastId[d] = lastId.GetValueOrDefault(d) + 1; o.Insert(0, "id", id); d[id] = o; }
JsonObject Links(HttpContext c, string coll, int id) => new() {
    ["self"] = new JsonArray(new JsonObject { ["href"] = $"{B(c)}/wp-json/{coll}/{id}" }),
    ["collection"] = new JsonArray(new JsonObject { ["href"] = $"{B(c)}/wp-json/{coll}" }),
};
// WordPress-like slug: tags, entities and accents dropped, lowercase, spaces and dots to '-', other punctuation removed.
string Slug(string s) {
    var sb = new StringBuilder();
    foreach (var ch in Regex.Replace(s, "&.+?;|<[^>]*>", "").Normalize(NormalizationForm.FormD).ToLowerInvariant())
        if (ch is >= 'a' and <= 'z' or >= '0' and <= '9' or '_' or '-') sb.Append(ch);
        else if (char.IsWhiteSpace(ch) || ch == '.') sb.Append('-');
    return Regex.Replace(sb.ToString(), "-+", "-").Trim('-');
}
string Unique(string slug, IEnumerable<string> taken) {
    var set = taken.ToHashSet();
    var r = slug = slug == "" ? "item" : slug;
    for (var n = 2; set.Contains(r); n++) r = $"{slug}-{n}";
    return r;
}
JsonObject Clean(JsonObject b, params string[] drop) {
    var s = new JsonObject();
    foreach (var (k, v) in b)
        if (k is not ("id" or "_links" or "link" or "permalink" or "date_created" or "date_created_gmt" or "date_modified" or "date_modified_gmt") && !drop.Contains(k)) s[k] = C(v);
    return s;
}
void Check(JsonObject s, string key, params string[] ok) { if (s[key] is { } v && !ok.Contains(S(v))) throw Invalid(key); }
void CheckSku(JsonObject s, JsonObject self) {
    var sku = S(s["sku"]);
    bool Same(JsonObject x) => x != self && sku != "" && S(x["sku"]) == sku;
    if (products.Values.Any(p => Same(p) && S(p["status"]) != "trash") || variations.Values.Any(Same)) throw new WooErr(400, "product_invalid_sku", "Invalid or duplicated SKU.");
}
void MergeMeta(JsonObject t, JsonArray given) {
    if (t["meta_data"] is not JsonArray md) t["meta_data"] = md = new JsonArray();
    foreach (var m in given.OfType<JsonObject>()) {
        var e = md.OfType<JsonObject>().FirstOrDefault(x => m["id"] is { } id ? I(x["id"]) == I(id) : S(x["key"]) == S(m["key"]));
        if (e is null) md.Add(e = new JsonObject { ["id"] = ++metaId, ["key"] = C(m["key"]) });
        if (m["key"] is { } k) e["key"] = C(k);
        e["value"] = C(m["value"]);
    }
}
// An image given to a product, variation or category must be uploaded media (by id, or by its source_url).
JsonNode? ImgRef(JsonNode? x) {
    if (x is not JsonObject im || I(im["id"]) == 0 && S(im["src"]) == "") return null;
    var id = I(im["id"]);
    var m = id > 0 ? media.GetValueOrDefault(id) : media.Values.FirstOrDefault(m => S(im["src"]).EndsWith("/wp-content/uploads/" + S(m["file"])));
    if (m is null) throw new WooErr(400, "woocommerce_product_invalid_image_id", $"#{(id > 0 ? id : S(im["src"]))} is an invalid image ID.");
    if (im["alt"] is { } alt) m["alt_text"] = C(alt);
    if (im["name"] is { } name) m["title"] = C(name);
    return new JsonObject { ["id"] = I(m["id"]) };
}
JsonNode? Img(HttpContext c, JsonNode? x) => media.GetValueOrDefault(I(x?["id"])) is { } m
    ? new JsonObject {
        ["id"] = C(m["id"]), ["date_created"] = C(m["date_gmt"]), ["date_created_gmt"] = C(m["date_gmt"]), ["date_modified"] = C(m["modified_gmt"]),
        ["date_modified_gmt"] = C(m["modified_gmt"]), ["src"] = $"{B(c)}/wp-content/uploads/{S(m["file"])}", ["name"] = C(m["title"]), ["alt"] = C(m["alt_text"]),
    }
    : null;
void Apply(JsonObject t, JsonObject s, bool dated) {
    if (s["meta_data"] is JsonArray md) { MergeMeta(t, md); s.Remove("meta_data"); }
    if (s["images"] is JsonArray im) s["images"] = Arr(im.Select(ImgRef).OfType<JsonNode>());
    if (s.ContainsKey("image")) s["image"] = ImgRef(s["image"]);
    if (s["categories"] is JsonArray ca) s["categories"] = Arr(ca.Select(x => (JsonNode)new JsonObject { ["id"] = I(x?["id"]) }));
    foreach (var (k, v) in s) t[k] = C(v);
    if (!dated) return;
    var now = Now();
    t["date_created_gmt"] ??= now;
    t["date_modified_gmt"] = now;
}
void Dates(JsonObject o) { foreach (var k in new[] { "date_created", "date_modified", "date_paid", "date_completed" }) if (o.ContainsKey(k + "_gmt")) o[k] = C(o[k + "_gmt"]); }

// ---- taxes
JsonObject Tax(HttpContext c) => taxes.GetValueOrDefault(RV(c)) ?? throw NotFound("woocommerce_rest_invalid_id", "Invalid resource id.");
JsonObject SaveTax(JsonObject? t, JsonObject b) {
    var s = Clean(b);
    if (s.ContainsKey("class") && S(s["class"]) == "") s["class"] = "standard";
    if (s.ContainsKey("class") && !classes.Any(x => S(x["slug"]) == S(s["class"]))) throw Invalid("class");
    if (s.ContainsKey("rate")) s["rate"] = Dec(s["rate"]).ToString("F4", inv);
    foreach (var k in new[] { "country", "state" }) if (s.ContainsKey(k)) s[k] = S(s[k]).ToUpperInvariant();
    var isNew = t is null;
    t ??= new JsonObject {
        ["country"] = "", ["state"] = "", ["postcode"] = "", ["city"] = "", ["postcodes"] = new JsonArray(), ["cities"] = new JsonArray(), ["rate"] = "0.0000",
        ["name"] = "", ["priority"] = 1, ["compound"] = false, ["shipping"] = true, ["order"] = 0, ["class"] = "standard",
    };
    Apply(t, s, false);
    if (isNew) Add(taxes, t);
    return t;
}
JsonObject RTax(HttpContext c, JsonObject t) { var o = (JsonObject)t.DeepClone(); o["_links"] = Links(c, "wc/v3/taxes", I(t["id"])); return o; }
JsonObject RClass(HttpContext c, JsonObject k) =>
    new() { ["slug"] = C(k["slug"]), ["name"] = C(k["name"]), ["_links"] = new JsonObject { ["collection"] = new JsonArray(new JsonObject { ["href"] = $"{B(c)}/wp-json/wc/v3/taxes/classes" }) } };

// ---- categories
JsonObject Cat(HttpContext c) => cats.GetValueOrDefault(RV(c)) ?? throw NotFound("woocommerce_rest_term_invalid", "Resource does not exist.");
JsonObject SaveCat(JsonObject? k, JsonObject b) {
    var s = Clean(b, "count", "display_count");
    var others = cats.Values.Where(x => x != k).ToList();
    var name = s.ContainsKey("name") ? S(s["name"]) : S(k?["name"]);
    if (name == "") throw new WooErr(400, "rest_missing_callback_param", "Missing parameter(s): name");
    var parent = s.ContainsKey("parent") ? I(s["parent"]) : I(k?["parent"]);
    if (parent != 0 && (k is not null && parent == I(k["id"]) || !cats.ContainsKey(parent))) throw new WooErr(400, "rest_term_invalid", "Parent term does not exist.");
    if (k is null && others.Any(x => I(x["parent"]) == parent && string.Equals(S(x["name"]), name, StringComparison.OrdinalIgnoreCase)))
        throw new WooErr(400, "term_exists", "A term with the name provided already exists with this parent.");
    var slug = Slug(S(s["slug"]) is { Length: > 0 } given ? given : name);
    if (k is not null && s.ContainsKey("slug") && others.Any(x => S(x["slug"]) == slug)) throw new WooErr(400, "duplicate_term_slug", $"The slug “{slug}” is already in use by another term.");
    if (k is null || s.ContainsKey("slug")) s["slug"] = Unique(slug, others.Select(x => S(x["slug"])));
    s["parent"] = parent;
    var isNew = k is null;
    k ??= new JsonObject { ["name"] = "", ["slug"] = "", ["parent"] = 0, ["description"] = "", ["display"] = "default", ["image"] = null, ["menu_order"] = 0 };
    Apply(k, s, false);
    if (isNew) Add(cats, k);
    return k;
}
JsonObject RCat(HttpContext c, JsonObject k) {
    var o = (JsonObject)k.DeepClone();
    var id = I(k["id"]);
    o["image"] = Img(c, k["image"]);
    o["count"] = products.Values.Count(p => S(p["status"]) == "publish" && p["categories"]!.AsArray().Any(x => I(x?["id"]) == id));
    o["_links"] = Links(c, "wc/v3/products/categories", id);
    return o;
}

// ---- products and variations
JsonObject Prod(HttpContext c) => products.GetValueOrDefault(RV(c)) ?? throw NotFound("woocommerce_rest_product_invalid_id", "Invalid ID.");
JsonObject Var(HttpContext c) =>
    variations.GetValueOrDefault(RV(c, "vid")) is { } v && I(v["parent_id"]) == I(Prod(c)["id"]) ? v : throw NotFound("woocommerce_rest_product_variation_invalid_id", "Invalid ID.");
JsonObject SaveProd(JsonObject? p, JsonObject b) {
    // price is dropped and never returned here, whereas WooCommerce returns it as the current
    // price derived from the regular and sale prices.
    var s = Clean(b, "variations", "price");
    Check(s, "status", "publish", "private", "pending", "draft", "future", "trash");
    Check(s, "type", "simple", "grouped", "external", "variable");
    Check(s, "catalog_visibility", "visible", "catalog", "search", "hidden");
    Check(s, "tax_status", "taxable", "shipping", "none");
    var isNew = p is null;
    p ??= new JsonObject {
        ["name"] = "", ["slug"] = "", ["type"] = "simple", ["status"] = "publish", ["featured"] = false, ["catalog_visibility"] = "visible",
        ["description"] = "", ["short_description"] = "", ["sku"] = "", ["regular_price"] = "", ["tax_status"] = "taxable", ["tax_class"] = "",
        ["manage_stock"] = false, ["stock_quantity"] = null, ["weight"] = "", ["shipping_class_id"] = 0,
        ["categories"] = new JsonArray(), ["tags"] = new JsonArray(), ["images"] = new JsonArray(), ["attributes"] = new JsonArray(), ["meta_data"] = new JsonArray(),
    };
    CheckSku(s, p);
    Apply(p, s, true);
    if (s.ContainsKey("slug") || S(p["slug"]) == "")
        p["slug"] = Unique(Slug(S(s["slug"]) is { Length: > 0 } sl ? sl : S(p["name"])), products.Values.Where(x => x != p).Select(x => S(x["slug"])));
    if (isNew) Add(products, p);
    return p;
}
JsonObject RProd(HttpContext c, JsonObject p) {
    var o = (JsonObject)p.DeepClone();
    var id = I(p["id"]);
    Dates(o);
    o["permalink"] = $"{B(c)}/product/{S(p["slug"])}/";
    o["categories"] = Arr(p["categories"]!.AsArray().Select(x => cats.GetValueOrDefault(I(x?["id"])))
        .OfType<JsonObject>().Select(k => new JsonObject { ["id"] = C(k["id"]), ["name"] = C(k["name"]), ["slug"] = C(k["slug"]) }));
    o["images"] = Arr(p["images"]!.AsArray().Select(x => Img(c, x)).OfType<JsonNode>());
    o["variations"] = Arr(variations.Values.Where(v => I(v["parent_id"]) == id).Select(v => C(v["id"])));
    o["_links"] = Links(c, "wc/v3/products", id);
    return o;
}
JsonObject SaveVar(JsonObject p, JsonObject? v, JsonObject b) {
    var s = Clean(b, "parent_id", "price");
    Check(s, "status", "publish", "private", "pending", "draft");
    Check(s, "tax_status", "taxable", "shipping", "none");
    var isNew = v is null;
    v ??= new JsonObject {
        ["parent_id"] = I(p["id"]), ["sku"] = "", ["description"] = "", ["status"] = "publish", ["regular_price"] = "", ["tax_status"] = "taxable",
        ["tax_class"] = "parent", ["manage_stock"] = false, ["stock_quantity"] = null, ["weight"] = "", ["shipping_class_id"] = 0, ["image"] = null,
        ["attributes"] = new JsonArray(), ["meta_data"] = new JsonArray(),
    };
    CheckSku(s, v);
    Apply(v, s, true);
    if (isNew) Add(variations, v);
    return v;
}
JsonObject RVar(HttpContext c, JsonObject v) {
    var o = (JsonObject)v.DeepClone();
    var p = products[I(v["parent_id"])];
    Dates(o);
    o["image"] = Img(c, v["image"]);
    if (S(v["tax_class"]) == "parent") o["tax_class"] = C(p["tax_class"]);
    o["permalink"] = ($"{B(c)}/product/{S(p["slug"])}/?" + string.Join("&", v["attributes"]!.AsArray()
        .Select(a => $"attribute_{Slug(S(a?["name"]))}={Uri.EscapeDataString(S(a?["option"]))}"))).TrimEnd('?');
    o["_links"] = Links(c, $"wc/v3/products/{I(p["id"])}/variations", I(v["id"]));
    return o;
}

// ---- orders
JsonObject SaveOrder(JsonObject? o, JsonObject b) {
    var s = Clean(b, "number", "order_key", "currency_symbol", "payment_url", "date_paid", "date_paid_gmt", "date_completed", "date_completed_gmt");
    Check(s, "status", orderStatuses);
    var isNew = o is null;
    o ??= new JsonObject {
        ["parent_id"] = 0, ["status"] = "pending", ["currency"] = currency, ["version"] = "stand-in", ["prices_include_tax"] = false, ["customer_id"] = 0,
        ["customer_note"] = "", ["customer_ip_address"] = "", ["customer_user_agent"] = "", ["created_via"] = "rest-api", ["cart_hash"] = "",
        ["order_key"] = "wc_order_" + Guid.NewGuid().ToString("N")[..13], ["billing"] = Addr(true), ["shipping"] = Addr(false),
        ["payment_method"] = "", ["payment_method_title"] = "", ["transaction_id"] = "", ["date_paid_gmt"] = null, ["date_completed_gmt"] = null,
        ["meta_data"] = new JsonArray(), ["line_items"] = new JsonArray(), ["tax_lines"] = new JsonArray(), ["shipping_lines"] = new JsonArray(),
        ["fee_lines"] = new JsonArray(), ["coupon_lines"] = new JsonArray(), ["refunds"] = new JsonArray(),
    };
    foreach (var a in new[] { "billing", "shipping" }) if (s[a] is JsonObject ad) { foreach (var (k, v) in ad) o[a]![k] = C(v); s.Remove(a); }
    var recalc = isNew;
    foreach (var ln in new[] { "line_items", "shipping_lines" }) if (s[ln] is JsonArray arr) { recalc = true; MergeLines(o[ln]!.AsArray(), arr); s.Remove(ln); }
    if (recalc) foreach (var k in orderTotals) if (!s.ContainsKey(k)) o.Remove(k);
    Apply(o, s, false);
    var now = Now();
    foreach (var k in new[] { "date_created_gmt", "date_modified_gmt", "date_paid_gmt", "date_completed_gmt" })
        if (b[k] is { } d) o[k] = TryDt(S(d), out var dt) ? dt.ToString("s", inv) : throw Invalid(k);
    o["date_created_gmt"] ??= now;
    if (!b.ContainsKey("date_modified_gmt")) o["date_modified_gmt"] = isNew ? C(o["date_created_gmt"]) : now;
    if (S(o["status"]) is "processing" or "completed") o["date_paid_gmt"] ??= C(o["date_modified_gmt"]);
    if (S(o["status"]) is "completed") o["date_completed_gmt"] ??= C(o["date_modified_gmt"]);
    if (recalc) Calc(o);
    if (isNew) { Add(orders, o); o["number"] = S(b["number"]) is { Length: > 0 } nr ? nr : S(o["id"]); }
    return o;
}
JsonObject Addr(bool billing) {
    var a = new JsonObject();
    foreach (var k in "first_name last_name company address_1 address_2 city state postcode country phone".Split(' ')) a[k] = "";
    if (billing) a["email"] = "";
    return a;
}
// Lines with a known id are changed (derived fields recomputed unless given), others are added.
void MergeLines(JsonArray have, JsonArray given) {
    foreach (var g in given.OfType<JsonObject>()) {
        var e = have.OfType<JsonObject>().FirstOrDefault(x => g["id"] is { } id && I(x["id"]) == I(id));
        if (e is null) have.Add(e = new JsonObject { ["id"] = ++itemId });
        else {
            var drop = new List<string> { "subtotal_tax", "total_tax" };
            if (g.ContainsKey("product_id") || g.ContainsKey("variation_id")) drop.AddRange(["name", "parent_name", "sku", "price", "tax_class"]);
            if (drop.Count > 2 || g.ContainsKey("quantity") || g.ContainsKey("price")) drop.AddRange(["subtotal", "total"]);
            foreach (var k in drop) if (!g.ContainsKey(k)) e.Remove(k);
        }
        foreach (var (k, v) in g) if (k != "id") e[k] = C(v);
    }
}
// Fills what a shop computes: line names, SKUs, prices, taxes from the rate of the line's tax class, order totals.
void Calc(JsonObject o) {
    var ctry = (S(o["shipping"]?["country"]) is { Length: > 0 } sc ? sc : S(o["billing"]?["country"])).ToUpperInvariant();
    // Only the first rate by order that matches class and country counts. WooCommerce also matches
    // state, postcode and city and combines several rates by priority and compound, so such setups
    // total differently here.
    decimal Rate(string cls, bool ship) => taxes.Values
        .Where(t => S(t["class"]) == (cls is "" ? "standard" : cls) && (!ship || S(t["shipping"]) != "false") && S(t["country"]) is var tc && (tc == "" || tc == ctry))
        .OrderBy(t => I(t["order"])).Select(t => Dec(t["rate"])).FirstOrDefault();
    foreach (var l in o["line_items"]!.AsArray().OfType<JsonObject>()) {
        var v = variations.GetValueOrDefault(I(l["variation_id"]));
        var p = products.GetValueOrDefault(v is null ? I(l["product_id"]) : I(v["parent_id"]));
        if (v is not null) l["product_id"] = I(p?["id"]);
        l["product_id"] ??= 0; l["variation_id"] ??= 0; l["quantity"] ??= 1;
        var opts = v is null ? "" : string.Join(", ", v["attributes"]!.AsArray().Select(a => S(a?["option"])));
        l["name"] ??= S(p?["name"]) + (opts == "" ? "" : " - " + opts);
        l["parent_name"] ??= v is null ? null : C(p?["name"]);
        l["sku"] ??= S(v?["sku"]) is { Length: > 0 } vs ? vs : S(p?["sku"]);
        var cls = v is not null && S(v["tax_class"]) != "parent" ? S(v["tax_class"]) : S(p?["tax_class"]);
        l["tax_class"] ??= cls == "standard" ? "" : cls;
        // The price comes from regular_price only, while WooCommerce charges the sale price when a
        // product or variation is on sale.
        l["price"] ??= Dec(S(v?["regular_price"]) is { Length: > 0 } vp ? vp : p?["regular_price"]);
        var r = S((v ?? p)?["tax_status"]) == "none" ? 0 : Rate(S(l["tax_class"]), false);
        l["subtotal"] ??= Money(Dec(l["price"]) * Dec(l["quantity"]));
        l["total"] ??= C(l["subtotal"]);
        l["subtotal_tax"] ??= Money(Dec(l["subtotal"]) * r / 100);
        l["total_tax"] ??= Money(Dec(l["total"]) * r / 100);
        // Each line's taxes array and the order's tax_lines stay empty here, whereas WooCommerce
        // fills them with the rates it applied.
        l["taxes"] ??= new JsonArray(); l["meta_data"] ??= new JsonArray();
    }
    foreach (var l in o["shipping_lines"]!.AsArray().OfType<JsonObject>()) {
        l["method_id"] ??= ""; l["method_title"] ??= ""; l["total"] ??= "0.00";
        l["total_tax"] ??= Money(Dec(l["total"]) * Rate("", true) / 100);
        l["taxes"] ??= new JsonArray(); l["meta_data"] ??= new JsonArray();
    }
    decimal Sum(string a, string k) => o[a]!.AsArray().Sum(x => Dec(x?[k]));
    // fee_lines and coupon_lines never enter the totals here, while WooCommerce adds fees and
    // derives discounts from the applied coupons.
    o["discount_total"] ??= Money(Sum("line_items", "subtotal") - Sum("line_items", "total"));
    o["discount_tax"] ??= Money(Sum("line_items", "subtotal_tax") - Sum("line_items", "total_tax"));
    o["shipping_total"] ??= Money(Sum("shipping_lines", "total"));
    o["shipping_tax"] ??= Money(Sum("shipping_lines", "total_tax"));
    o["cart_tax"] ??= Money(Sum("line_items", "total_tax"));
    o["total_tax"] ??= Money(Dec(o["cart_tax"]) + Dec(o["shipping_tax"]));
    o["total"] ??= Money(Sum("line_items", "total") + Dec(o["shipping_total"]) + Dec(o["total_tax"]));
}
JsonObject ROrder(HttpContext c, JsonObject o) {
    var r = (JsonObject)o.DeepClone();
    var (id, st) = (I(o["id"]), S(o["status"]));
    Dates(r);
    // Only three currencies get a symbol, and any other code is echoed as it is, where WooCommerce
    // has a symbol for each currency it supports.
    r["currency_symbol"] = S(o["currency"]) switch { "EUR" => "€", "USD" => "$", "GBP" => "£", var x => x };
    r["needs_payment"] = st is "pending" or "failed" && Dec(o["total"]) > 0;
    // Always true here, while WooCommerce gives false when every item is virtual and downloadable.
    r["needs_processing"] = true;
    r["is_editable"] = st is "pending" or "on-hold";
    r["payment_url"] = $"{B(c)}/checkout/order-pay/{id}/?pay_for_order=true&key={S(o["order_key"])}";
    r["_links"] = Links(c, "wc/v3/orders", id);
    return r;
}
JsonObject RMedia(HttpContext c, JsonObject m) {
    var (id, src, mime) = (I(m["id"]), $"{B(c)}/wp-content/uploads/{S(m["file"])}", S(m["mime_type"]));
    // media_details holds only filesize, file and a full size here. For an image, WordPress also
    // reports width, height and the smaller sizes it generates.
    return new JsonObject {
        ["id"] = id, ["date"] = C(m["date_gmt"]), ["date_gmt"] = C(m["date_gmt"]), ["modified"] = C(m["modified_gmt"]), ["modified_gmt"] = C(m["modified_gmt"]),
        ["slug"] = C(m["slug"]), ["status"] = "inherit", ["type"] = "attachment", ["link"] = $"{B(c)}/?attachment_id={id}",
        ["title"] = new JsonObject { ["rendered"] = C(m["title"]) }, ["caption"] = new JsonObject { ["rendered"] = "" }, ["alt_text"] = C(m["alt_text"]),
        ["media_type"] = mime.StartsWith("image/") ? "image" : "file", ["mime_type"] = mime,
        ["media_details"] = new JsonObject {
            ["filesize"] = C(m["filesize"]), ["file"] = C(m["file"]),
            ["sizes"] = new JsonObject { ["full"] = new JsonObject { ["file"] = Path.GetFileName(S(m["file"])), ["mime_type"] = mime, ["source_url"] = src } },
        },
        ["source_url"] = src, ["_links"] = Links(c, "wp/v2/media", id),
    };
}

class WooErr(int status, string code, string message) : Exception(message) {
    public int Status => status;
    public string Code => code;
}
