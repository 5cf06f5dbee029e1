/*
 * Talks to a WordPress/WooCommerce store over its REST API. The constructor points the inherited
 * HttpClient at the shop URL and sets Basic credentials and a JSON Accept header, and the methods
 * send paths relative to that base. Single-object reads and deletes turn a response that
 * EnsureWooSuccessOrNotFoundAsync rejects as not found into null. Creates and updates use PUT to
 * /{id} when an Id is present and POST otherwise, then return the server's copy. Lists go through
 * GetPaginatedAsync, which follows the x-wp-totalpages header page by page and fetches the next
 * page while the current one is still being read.
 */
using ALVERO.CalvoVo.Data.Evo.Model;
using ALVERO.CalvoVo.Exceptions;
using ALVERO.CalvoVo.Model;
using ALVERO.CalvoVo.Model.Internals;
using ALVERO.CalvoVo.Model.Remote;
using ALVERO.CalvoVo.Net.Http.Internals;
using ALVERO.CalvoVo.Shops.Contexts;
using PelteVia;
using PelteVia.Collections;
using PelteVia.Linq;
using PelteVia.Net.Http;
using PelteVia.Threading;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace ALVERO.CalvoVo.Net.Http;

internal class WooShopClient : RemoteShopClient
    {
        /// <summary>
        /// Used both as the only default Accept value and as the media type of every JsonContent
        /// body built with JsonOptions. Encoding.UTF8.WebName gives "utf-8" as the charset.
        /// </summary>
        private static readonly MediaTypeWithQualityHeaderValue JsonMime =
            new MediaTypeWithQualityHeaderValue("application/json")
            {
                CharSet = Encoding.UTF8.WebName
            };

        /// <summary>
        /// Body for a soft product delete: a PUT with status "trash" instead of a DELETE request.
        /// </summary>
        private static readonly JsonObject WooProductDisableObj =
            new JsonObject {
                ["status"] = (JsonNode?)"trash"
            };

        /// <summary>
        /// Body for a soft variation delete. Variations are set to "private" here, while products
        /// are set to "trash".
        /// </summary>
        private static readonly JsonObject WooProductVariationDisableObj =
            new JsonObject {
                ["status"] = (JsonNode?)"private"
            };

        /// <summary>
        /// Kept from the constructor so that each paginated RequestBuilder call receives the shop
        /// parameters along with the page number.
        /// </summary>
        private readonly EvoShopParameters _shopParameters;

        internal const string WooRestNoRoute = "rest_no_route";

        /// <summary>
        /// Nothing is sent until the sequence is first enumerated, because GetPaginatedAsync is an
        /// async iterator. WhereNotNull drops JSON null elements, which the paginator passes
        /// through.
        /// </summary>
        public IAsyncEnumerable<WooCategory> ListCategoriesAsync(CancellationToken cancellationToken = default)
        {
            var requestOptions =
                new WooClientPaginatedRequest("/wp-json/wc/v3/products/categories");

            return GetPaginatedAsync<WooCategory>(requestOptions, cancellationToken)
                .WhereNotNull();
        }

        /// <summary>
        /// Returns null only when EnsureWooSuccessOrNotFoundAsync reports false. A success response
        /// whose body deserializes to null throws WooPublicException instead.
        /// </summary>
        public async Task<WooCategory?> TryGetCategoryAsync(int id, CancellationToken cancellationToken)
        {
            using var httpReq =
                new HttpRequestMessage(HttpMethod.Get, $"/wp-json/wc/v3/products/categories/{id}");

            using var httpRsp =
                await HttpClient
                    .SendAsync(httpReq, cancellationToken)
                    .ConfigureAwait(false);

            if (!await httpRsp.EnsureWooSuccessOrNotFoundAsync(cancellationToken)
                    .ConfigureAwait(false))
                return null;

            return await httpRsp.Content
                .ReadFromJsonAsync<WooCategory>(JsonOptions, cancellationToken)
                .ConfigureAwait(false) ?? throw new WooPublicException("Il server non ha restituito una categoria valida.");
        }

        /// <summary>
        /// Resolves one category by optional parent and search text. The server-side query is
        /// narrowed on both values. If several categories survive, the slug decides which one is
        /// returned.
        /// </summary>
        public async Task<WooCategory?> TryGetCategoryByPathAsync(string? search, int? remoteParentId, int evoId, CancellationToken cancellationToken)
        {
            var uriQueryParamBldr = new UriQueryParametersBuilder();

            // Parent is added to the query only when it is given. Omitting both values lists every
            // category.
            if (remoteParentId is not null)
                uriQueryParamBldr.Add("parent", remoteParentId.Value.ToString());

            if (search is not null)
                uriQueryParamBldr.Add("search", search);

            var requestOptions =
                new WooClientPaginatedRequest($"/wp-json/wc/v3/products/categories?{uriQueryParamBldr}");

            var records = new List<WooCategory>();

            await foreach (var record in GetPaginatedAsync<WooCategory>(requestOptions, cancellationToken).ConfigureAwait(false)) {
                if (record is null)
                    continue;

                // Records with a different Parent are dropped on the client as well, even though
                // the same parent was sent as a query parameter.
                if (remoteParentId is not null && record.Parent != remoteParentId)
                    continue;

                records.Add(record);
            };

            // Zero matches give null and one match is returned as is, without checking evoId. For
            // several matches, a slug counts only if it splits at the first '-' into two parts
            // with an integer prefix equal to evoId. Example: "42-shoes" splits into "42" and
            // "shoes" and matches evoId 42, while "shoes" has a single part and is skipped.
            // Anything other than exactly one slug match throws.
            return records.Count switch {
                0 => null,
                1 => records.Single(),
                _ => records
                    .Where(r => { var parts = r.Slug?.Split('-', 2); return parts?.Length is 2 && int.TryParse(parts.First(), out int evoIdCur) && evoIdCur == evoId; })
                    .AsCollection() is { Count: 1 } filteredRecords
                        ? filteredRecords.First()
                        : throw new WooPublicException("Ambiguità nella risoluzione della categoria.")
            };
        }

        /// <summary>
        /// An Id selects PUT to that category's URL, and a missing Id selects POST to create one.
        /// Any failure status throws through EnsureWooSuccessAsync.
        /// </summary>
        public async Task<WooCategory> PostCategoryAsync(WooCategory remoteCat, CancellationToken cancellationToken)
        {
            using var httpReq = remoteCat.Id is int updateId
                ? new HttpRequestMessage(HttpMethod.Put, $"/wp-json/wc/v3/products/categories/{updateId}")
                : new HttpRequestMessage(HttpMethod.Post, "/wp-json/wc/v3/products/categories");
            {
                // The Id is cleared from the body, so it appears only in the URL. The record copy
                // does not affect the caller's instance.
                remoteCat = remoteCat with { Id = null };

                httpReq.Content = new JsonContent<WooCategory>(remoteCat, JsonOptions, WooShopClient.JsonMime, cancellationToken);

                using var httpRsp = await HttpClient.SendAsync(httpReq, cancellationToken)
                    .ConfigureAwait(false);
                {
                    await httpRsp.EnsureWooSuccessAsync(cancellationToken)
                        .ConfigureAwait(false);

                    return await httpRsp.Content.ReadFromJsonAsync<WooCategory>(JsonOptions, cancellationToken)
                            .ConfigureAwait(false)
                        ?? throw new WooPublicException("Il server non ha restituito la categoria aggiornata.");
                }
            }
        }

        /// <summary>
        /// The request always carries force=1. A response that EnsureWooSuccessOrNotFoundAsync
        /// rejects as not found gives null, and otherwise the deleted category from the body is
        /// returned, which may be null if the body is JSON null.
        /// </summary>
        public async Task<WooCategory?> DeleteCategoryAsync(int catId, bool physical, CancellationToken cancellationToken = default)
        {
            using var httpReq = new HttpRequestMessage(HttpMethod.Delete, $"/wp-json/wc/v3/products/categories/{catId}?force=1");

            using var httpRsp = await HttpClient.SendAsync(httpReq, cancellationToken)
                .ConfigureAwait(false);
            {
                if (!await httpRsp.EnsureWooSuccessOrNotFoundAsync(cancellationToken)
                    .ConfigureAwait(false))
                    return null;

                return await httpRsp.Content.ReadFromJsonAsync<WooCategory>(JsonOptions, cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Created once per client in the constructor and never replaced.
        /// </summary>
        public WooShopClientState State { get; }

        /// <summary>
        /// User and Password are checked before the HttpClient is touched, so a missing credential
        /// throws and leaves the client unconfigured.
        /// </summary>
        public WooShopClient(EvoShopParameters shopParameters, IShopInitContext context)
            : base(context)
        {
            this._shopParameters = shopParameters;

            string user = shopParameters.User ?? throw WooPublicException.UnspecifiedUser();

            string password = shopParameters.Password ?? throw WooPublicException.UnspecifiedPassword();

            // The base address lets every method use relative "/wp-json/..." paths.
            this.HttpClient.BaseAddress =
                shopParameters.Url;

            // Every request from this client carries Basic credentials built from the shop's user
            // and password.
            this.HttpClient.DefaultRequestHeaders.Authorization =
                new BasicAuthenticationHeaderValue(user, password);

            // Clearing first leaves JsonMime as the only Accept value.
            this.HttpClient.DefaultRequestHeaders.Accept.Clear();

            this.HttpClient.DefaultRequestHeaders.Accept.Add(
                JsonMime);

            this.State = new WooShopClientState();
        }

        /// <summary>
        /// Pairs a page response with its body-stream task. The task is null when the page number
        /// was past the end, and such a page yields no records.
        /// </summary>
        private readonly record struct PaginatedHttpResponse(HttpResponseMessage HttpRsp, Task<Stream>? HttpRspStreamTask) : ILibAsyncDisposable
        {
            public HttpResponseMessage HttpRsp { get; init; } = HttpRsp;

            public Task<Stream>? HttpRspStreamTask { get; init; } = HttpRspStreamTask;

            /// <summary>
            /// The stream is awaited and disposed first, and the response is disposed when the
            /// method exits. The response is released even if the stream task faults and the await
            /// throws.
            /// </summary>
            public async LibValueTask DisposeAsync()
            {
                using var httpRsp = this.HttpRsp;

                if (this.HttpRspStreamTask is not null)
                    await (await this.HttpRspStreamTask.ConfigureAwait(false)).DisposeAsync()
                        .ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Sends a HEAD request for page 1 to read the total item count, then wraps a lazy
        /// GetPaginatedAsync. The count and the items therefore come from separate requests. The
        /// HEAD request is sent when this method is called, not when enumeration starts.
        /// </summary>
        protected async ValueTask<IAsyncCountedEnumerable<T>> GetCountedPaginatedAsync<T>(WooClientPaginatedRequest requestOptions, CancellationToken cancellationToken = default)
        {
            // The page-1 request from the builder is reused with its method switched to HEAD, so
            // the headers match those of the GET pages.
            using var httpReq = requestOptions.RequestBuilder(requestOptions, _shopParameters, 1);
            {
                httpReq.Method = HttpMethod.Head;

                using var httpRsp = await HttpClient.SendAsync(httpReq, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
                {
                    await httpRsp.EnsureWooSuccessAsync(cancellationToken)
                        .ConfigureAwait(false);

                    // A missing or non-integer x-wp-total header throws
                    // WooRemoteUncountableException with the path and status. If the header
                    // repeats, the last value wins.
                    if (!httpRsp.Headers.TryGetValues("x-wp-total", out var xWpCounts) || !int.TryParse(xWpCounts.LastOrDefault() ?? string.Empty, out var xWpCount)) {
                        throw new WooRemoteUncountableException(requestOptions.Uri.Path, (int)httpRsp.StatusCode);
                    }

                    return new AsyncCountedEnumerable<T>(xWpCount, GetPaginatedAsync<T>(requestOptions, cancellationToken));
                }
            }
        }

        /// <summary>
        /// Returns as soon as the headers arrive and hands the undisposed response to the caller
        /// inside a PaginatedHttpResponse. Reading the body is started but not awaited, so the
        /// caller decides when to consume it.
        /// </summary>
        private async ValueTask<PaginatedHttpResponse> SendPageRequestAsync(int page, WooClientPaginatedRequest requestOptions, CancellationToken cancellationToken)
        {
            // Only the request message is disposed here. The response outlives this method.
            using var httpReq = requestOptions.RequestBuilder(requestOptions, _shopParameters, page);

            var httpRsp = await HttpClient.SendAsync(httpReq, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            {
                try {
                    await httpRsp.EnsureWooSuccessAsync(cancellationToken)
                        .ConfigureAwait(false);
                }

                catch (WooRemoteException wooEx)
                    when (wooEx.Code == "rest_post_invalid_page_number") {
                    return new PaginatedHttpResponse { HttpRsp = httpRsp };
                }

                return new PaginatedHttpResponse {
                    HttpRsp = httpRsp,
                    HttpRspStreamTask = httpRsp.Content.ReadAsStreamAsync(cancellationToken)
                };
            }
        }

        /// <summary>
        /// Walks pages starting at 1. Example with x-wp-totalpages 3: page 1 sets totalPages to 3
        /// and starts page 2 before its records are yielded, page 2 starts page 3, and page 3
        /// starts nothing, so the loop stops after page 3. Elements are yielded as they are parsed
        /// from each top-level JSON array. The null-forgiving operator does not filter, so JSON
        /// nulls reach the caller.
        /// </summary>
        protected async IAsyncEnumerable<T> GetPaginatedAsync<T>(WooClientPaginatedRequest requestOptions, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // Starts at 1 so that the first page is read even before any header has been seen.
            int totalPages = 1;

            var nextRsTask = SendPageRequestAsync(1, requestOptions, cancellationToken);

            // Records whether nextRsTask holds a task that the outer finally must still await and
            // release.
            var nextRsPending = false;

            try {
            for (var page = 1; page <= totalPages; page++) {
                // Cleared before awaiting, because the task is consumed here. If this await
                // throws, the finally must not await the same ValueTask a second time, which
                // ValueTask does not permit.
                nextRsPending = false;
                var rs = await nextRsTask.ConfigureAwait(false);

                try {
                    // wp uses the X-WP-TotalPages response header to indicate the number of pages.
                    // The same headers exist if you make a HEAD request to the same endpoints as you would for GET methods
                    var hasTotalPages = rs.HttpRsp.Headers.TryGetValues("x-wp-totalpages", out var xWpTotalPages)
                        && int.TryParse(xWpTotalPages.LastOrDefault() ?? "", out totalPages);

                    // The next page is requested before this body is deserialized, so two
                    // responses can be open at once. On the last page no request is made and the
                    // task stays default, which yields an empty response when awaited.
                    nextRsTask = page >= totalPages
                        ? default
                        : SendPageRequestAsync(page + 1, requestOptions, cancellationToken);
                    nextRsPending = true;

                    // A page number past the end produces a response with no stream (see
                    // SendPageRequestAsync). It yields nothing, but the prefetch above has already
                    // been decided.
                    if (rs.HttpRspStreamTask is null)
                        continue;

                    var httpRspStream = await rs.HttpRspStreamTask.ConfigureAwait(false);

                    await using (httpRspStream.ConfigureAwait(false)) {
                        await foreach (var record in JsonSerializer.DeserializeAsyncEnumerable<T>(httpRspStream, requestOptions.SerializerOptions, cancellationToken).ConfigureAwait(false))
                            yield return record!;
                    }

                    // Without the header, only the first page is ever returned.
                    if (!hasTotalPages)
                        break;
                }

                finally {
                    // Each page's response and stream are released before the next page is
                    // awaited, even when the consumer stops in the middle of a page.
                    await rs.DisposeAsync();
                }
            }
            }

            finally {
                // A prefetched page that was never consumed is awaited and released here.
                if (nextRsPending) {
                    try {
                        // Exceptions from the abandoned prefetch are swallowed, so an early stop
                        // or an error on the current page is not hidden by a failure in the next
                        // one.
                        await (await nextRsTask.ConfigureAwait(false)).DisposeAsync();
                    }

                    catch (Exception) {}
                }
            }
        }

        /// <summary>
        /// Shared by single-object reads and request bodies. Paginated reads use
        /// requestOptions.SerializerOptions instead.
        /// </summary>
        private static JsonSerializerOptions JsonOptions => WooJsonOptions.Default;

        /// <summary>
        /// Lists WordPress media rather than WooCommerce resources, with the GET method set
        /// explicitly.
        /// </summary>
        public IAsyncEnumerable<WpMedia> ListMediaAsync(CancellationToken cancellationToken = default)
        {
            var requestOptions =
                new WooClientPaginatedRequest(HttpMethod.Get, "/wp-json/wp/v2/media");

            return GetPaginatedAsync<WpMedia>(requestOptions, cancellationToken)
                .WhereNotNull();
        }

        /// <summary>
        /// A media item already gone is accepted silently, and any other failure throws. force=true
        /// is sent with the DELETE.
        /// </summary>
        public async Task DeleteMediaAsync(int id, CancellationToken cancellationToken = default)
        {
            using var httpReq = new HttpRequestMessage(HttpMethod.Delete, $"/wp-json/wp/v2/media/{id}?force=true");

            using var httpRsp = await HttpClient.SendAsync(httpReq, cancellationToken)
                .ConfigureAwait(false);
            {
                await httpRsp.EnsureWooSuccessOrNotFoundAsync(cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Replaces an image. The old media item is deleted first, and any exception from that
        /// delete is ignored, including cancellation. The file is then uploaded as a new item. The
        /// old item is removed before the upload starts, so a failed upload leaves neither copy.
        /// </summary>
        public async Task<WpMedia?> PostImageAsync(EvoImageFile evoImageFile, int? wpMediaId, CancellationToken cancellationToken = default)
        {
            if (wpMediaId is not null) {
                try {
                    await DeleteMediaAsync(wpMediaId.Value, cancellationToken)
                        .ConfigureAwait(false);
                }

                catch (Exception) {}
            }

            using var httpReq = new HttpRequestMessage(HttpMethod.Post, "/wp-json/wp/v2/media");
            {
                HttpResponseMessage httpRsp;

                // The file stream and the StreamContent are disposed right after the send, and
                // only the response is kept for reading.
                var uploadStream = evoImageFile.OpenRead();
                await using (uploadStream.ConfigureAwait(false))
                {
                    using var httpReqContent = new StreamContent(uploadStream);
                    {
                        // The attachment disposition carries the file size, last-modified time and
                        // remote name with the raw body.
                        httpReqContent.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment") {
                            Size = evoImageFile.Length,
                            ModificationDate = evoImageFile.Slug.LastModifiedUtc,
                            FileName = evoImageFile.RemoteName
                        };

                        // Without a known MIME type, no Content-Type header is set on the upload.
                        if (evoImageFile.MimeType is string mimeType)
                            httpReqContent.Headers.ContentType = new MediaTypeHeaderValue(mimeType);

                        httpReq.Content = httpReqContent;

                        httpRsp = await HttpClient.SendAsync(httpReq, cancellationToken)
                            .ConfigureAwait(false);
                    }
                }

                using (httpRsp)
                {
                    // When an old id was given and the upload response is rejected as not found,
                    // the upload is repeated once with no id. The second call skips the delete, so
                    // the recursion is one level deep.
                    if (wpMediaId is not null && !await httpRsp.EnsureWooSuccessOrNotFoundAsync(cancellationToken).ConfigureAwait(false))
                        return await PostImageAsync(evoImageFile, null, cancellationToken)
                            .ConfigureAwait(false);

                    // Runs again after the check above when an old id was given. When no id was
                    // given, a not-found response throws here.
                    await httpRsp.EnsureWooSuccessAsync(cancellationToken)
                        .ConfigureAwait(false);
                    
                    return await httpRsp.Content.ReadFromJsonAsync<WpMedia>(JsonOptions, cancellationToken).ConfigureAwait(false)
                        ?? throw new InvalidOperationException();
                }
            }
        }

        /// <summary>
        /// Sends the HEAD count request as soon as the returned ValueTask runs. dates_are_gmt=true
        /// is paired with modified_after converted to UTC in the "O" round-trip format. A DateTime
        /// of unspecified kind is treated as local time by ToUniversalTime.
        /// </summary>
        public ValueTask<IAsyncCountedEnumerable<WooOrder>> ListOrdersAsync(DateTime? modifiedAfter = null, CancellationToken cancellationToken = default)
        {
            var requestOptions =
                new WooClientPaginatedRequest("/wp-json/wc/v3/orders?dates_are_gmt=true");

            if (modifiedAfter is not null)
                requestOptions.Uri.Query.Add("modified_after", modifiedAfter.Value.ToUniversalTime().ToString("O"));

            return GetCountedPaginatedAsync<WooOrder>(requestOptions, cancellationToken);
        }

        /// <summary>
        /// The optional category id narrows the listing on the server side.
        /// </summary>
        public IAsyncEnumerable<WooProduct> ListProductsAsync(int? catId, CancellationToken cancellationToken = default)
        {
            var requestOptions =
                new WooClientPaginatedRequest("/wp-json/wc/v3/products");

            if (catId is not null)
                requestOptions.Uri.Query.Add("category", catId.Value.ToString());

            return GetPaginatedAsync<WooProduct>(requestOptions, cancellationToken)
                .WhereNotNull();
        }

        /// <summary>
        /// Returns null when the response is rejected as not found. A null body on success throws
        /// InvalidOperationException.
        /// </summary>
        public async ValueTask<WooProduct?> TryGetProductAsync(int id, CancellationToken cancellationToken)
        {
            using var httpReq =
                new HttpRequestMessage(HttpMethod.Get, $"/wp-json/wc/v3/products/{id}");

            using var httpRsp =
                await HttpClient
                    .SendAsync(httpReq, cancellationToken)
                    .ConfigureAwait(false);

            if (!await httpRsp.EnsureWooSuccessOrNotFoundAsync(cancellationToken)
                    .ConfigureAwait(false))
                return null;

            return await httpRsp.Content
                .ReadFromJsonAsync<WooProduct>(JsonOptions, cancellationToken)
                .ConfigureAwait(false) ?? throw new InvalidOperationException("Il server non ha un prodotto valido.");
        }

        /// <summary>
        /// Filters by SKU and optionally by category, then reduces the sequence with
        /// SingleOrDefaultAsync. The SKU is therefore expected to match at most one product.
        /// </summary>
        public ValueTask<WooProduct?> TryGetProductBySkuAsync(int? catId, string sku, CancellationToken cancellationToken)
        {
            var requestOptions =
                new WooClientPaginatedRequest("/wp-json/wc/v3/products");

            if (catId is not null)
                requestOptions.Uri.Query.Add("category", catId.Value.ToString());

            requestOptions.Uri.Query.Add("sku", sku);

            return GetPaginatedAsync<WooProduct>(requestOptions, cancellationToken)
                .WhereNotNull().SingleOrDefaultAsync(cancellationToken);
        }

        /// <summary>
        /// Unlike categories and tax rates, the product body is sent unchanged, including its Id,
        /// whether the request is a PUT or a POST.
        /// </summary>
        public async Task<WooProduct> PostProductAsync(WooProduct prod, CancellationToken cancellationToken)
        {
            using var httpReq = prod.Id is int updateId
                ? new HttpRequestMessage(HttpMethod.Put, $"/wp-json/wc/v3/products/{updateId}")
                : new HttpRequestMessage(HttpMethod.Post, "/wp-json/wc/v3/products");
            {
                httpReq.Content = new JsonContent<WooProduct>(prod, JsonOptions, JsonMime, cancellationToken);

                using var httpRsp = await HttpClient.SendAsync(httpReq, cancellationToken)
                    .ConfigureAwait(false);
                {
                    await httpRsp.EnsureWooSuccessAsync(cancellationToken)
                        .ConfigureAwait(false);

                    return await httpRsp.Content.ReadFromJsonAsync<WooProduct>(JsonOptions, cancellationToken)
                            .ConfigureAwait(false)
                        ?? throw new InvalidOperationException("Il server non ha restituito il prodotto aggiornato.");
                }
            }
        }

        /// <summary>
        /// physical selects a forced DELETE, otherwise a PUT that moves the product to "trash".
        /// Both paths return null when the response is rejected as not found.
        /// </summary>
        public async Task<WooProduct?> DeleteProductAsync(int prodId, bool physical, CancellationToken cancellationToken = default)
        {
            using var httpReq =
                physical
                ? new HttpRequestMessage(HttpMethod.Delete, $"/wp-json/wc/v3/products/{prodId}?force=1")
                : new HttpRequestMessage(HttpMethod.Put, $"/wp-json/wc/v3/products/{prodId}")
                  {
                      Content =
                        new JsonContent<JsonObject>(WooProductDisableObj)
                  };

            using var httpRsp = await HttpClient.SendAsync(httpReq, cancellationToken)
                .ConfigureAwait(false);
            {
                if (!await httpRsp.EnsureWooSuccessOrNotFoundAsync(cancellationToken)
                    .ConfigureAwait(false))
                    return null;

                return await httpRsp.Content.ReadFromJsonAsync<WooProduct>(JsonOptions, cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Defaults to the soft delete that changes the status.
        /// </summary>
        public Task<WooProduct?> DeleteProductAsync(int prodId, CancellationToken cancellationToken = default)
            => DeleteProductAsync(prodId, false, cancellationToken);

        /// <summary>
        /// Variations are scoped under their parent product id in every path.
        /// </summary>
        public IAsyncEnumerable<WooProductVariation> ListProductVariationsAsync(int productId, CancellationToken cancellationToken = default)
        {
            var requestOptions =
                new WooClientPaginatedRequest($"/wp-json/wc/v3/products/{productId}/variations");

            return GetPaginatedAsync<WooProductVariation>(requestOptions, cancellationToken)
                .WhereNotNull();
        }

        /// <summary>
        /// Both the product id and the variation id are needed to address a variation.
        /// </summary>
        public async ValueTask<WooProductVariation?> TryGetProductVariationAsync(int productId, int id, CancellationToken cancellationToken)
        {
            using var httpReq =
                new HttpRequestMessage(HttpMethod.Get, $"/wp-json/wc/v3/products/{productId}/variations/{id}");

            using var httpRsp =
                await HttpClient
                    .SendAsync(httpReq, cancellationToken)
                    .ConfigureAwait(false);

            if (!await httpRsp.EnsureWooSuccessOrNotFoundAsync(cancellationToken)
                    .ConfigureAwait(false))
                return null;

            return await httpRsp.Content
                .ReadFromJsonAsync<WooProductVariation>(JsonOptions, cancellationToken)
                .ConfigureAwait(false) ?? throw new InvalidOperationException("Il server non ha restituito una variante prodotto valida.");
        }

        /// <summary>
        /// The parent's RemoteId goes into the URL. The variation's own Id picks PUT or POST and
        /// stays in the body.
        /// </summary>
        public async Task<WooProductVariation> PostProductVariationAsync(IRemoteArticolo product, WooProductVariation variation, CancellationToken cancellationToken)
        {
            using var httpReq = variation.Id is int updateId
                ? new HttpRequestMessage(HttpMethod.Put, $"/wp-json/wc/v3/products/{product.RemoteId}/variations/{updateId}")
                : new HttpRequestMessage(HttpMethod.Post, $"/wp-json/wc/v3/products/{product.RemoteId}/variations");
            {
                httpReq.Content = new JsonContent<WooProductVariation>(variation, JsonOptions, JsonMime, cancellationToken);

                using var httpRsp = await HttpClient.SendAsync(httpReq, cancellationToken)
                    .ConfigureAwait(false);
                {
                    await httpRsp.EnsureWooSuccessAsync(cancellationToken)
                        .ConfigureAwait(false);

                    return await httpRsp.Content.ReadFromJsonAsync<WooProductVariation>(JsonOptions, cancellationToken)
                            .ConfigureAwait(false)
                        ?? throw new InvalidOperationException("Il server non ha restituito il prodotto aggiornato.");
                }
            }
        }

        /// <summary>
        /// physical selects a forced DELETE, otherwise a PUT that sets status "private".
        /// </summary>
        public async Task<WooProductVariation?> DeleteProductVariationAsync(IRemoteArticolo product, int id, bool physical, CancellationToken cancellationToken = default)
        {
            using var httpReq =
                physical
                ? new HttpRequestMessage(HttpMethod.Delete, $"/wp-json/wc/v3/products/{product.RemoteId}/variations/{id}?force=1")
                : new HttpRequestMessage(HttpMethod.Put, $"/wp-json/wc/v3/products/{product.RemoteId}/variations/{id}")
                  {
                      Content =
                        new JsonContent<JsonObject>(WooProductVariationDisableObj)
                  };

            using var httpRsp = await HttpClient.SendAsync(httpReq, cancellationToken)
                .ConfigureAwait(false);
            {
                if (!await httpRsp.EnsureWooSuccessOrNotFoundAsync(cancellationToken)
                    .ConfigureAwait(false))
                    return null;

                return await httpRsp.Content.ReadFromJsonAsync<WooProductVariation>(JsonOptions, cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Defaults to the soft delete.
        /// </summary>
        public Task<WooProductVariation?> DeleteProductVariationAsync(IRemoteArticolo product, int id, CancellationToken cancellationToken = default)
            => DeleteProductVariationAsync(product, id, false, cancellationToken);

        /// <summary>
        /// Any failure, including not found, throws. A null body throws WooPublicException.
        /// </summary>
        public async Task<WooSystemStatus> GetSystemStatusAsync(CancellationToken cancellationToken)
        {
            using var httpRsp = await HttpClient.GetAsync("/wp-json/wc/v3/system_status", cancellationToken)
                .ConfigureAwait(false);
            {
                await httpRsp.EnsureWooSuccessAsync(cancellationToken)
                    .ConfigureAwait(false);

                return await httpRsp.Content.ReadFromJsonAsync<WooSystemStatus>(JsonOptions, cancellationToken)
                        .ConfigureAwait(false)
                    ?? throw new WooPublicException("Impossibile ottenere lo stato di sistema dall'istanza WooCommerce.");
            }
        }

        /// <summary>
        /// Same as the other listings, with the null elements skipped here instead of through
        /// WhereNotNull.
        /// </summary>
        public async IAsyncEnumerable<WooTaxClass> ListTaxClassesAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            var requestOptions =
                new WooClientPaginatedRequest("/wp-json/wc/v3/taxes/classes");

            await foreach (var record in GetPaginatedAsync<WooTaxClass>(requestOptions, cancellationToken)
                .ConfigureAwait(false))
            {
                if (record is null)
                    continue;

                yield return record;
            }
        }

        /// <summary>
        /// Create only. A class whose Slug is set is rejected, and the server assigns the slug in
        /// the returned class. A null body throws, so callers always receive a non-null value.
        /// </summary>
        private async Task<WooTaxClass?> PostTaxClassAsync(WooTaxClass remoteTaxClass, CancellationToken cancellationToken)
        {
            if (remoteTaxClass.Slug is not null)
                throw new ArgumentException("Impossibile aggiornare una WooTaxClass già caricata.");

            using var httpReq = new HttpRequestMessage(HttpMethod.Post, "/wp-json/wc/v3/taxes/classes");
            {
                httpReq.Content = new JsonContent<WooTaxClass>(remoteTaxClass, JsonOptions, JsonMime, cancellationToken);

                using var httpRsp = await HttpClient.SendAsync(httpReq, cancellationToken)
                    .ConfigureAwait(false);
                {
                    await httpRsp.EnsureWooSuccessAsync(cancellationToken)
                        .ConfigureAwait(false);

                    return await httpRsp.Content.ReadFromJsonAsync<WooTaxClass>(JsonOptions, cancellationToken)
                            .ConfigureAwait(false)
                        ?? throw new WooPublicException("Il server non ha restituito la classe di aliquote aggiornata.");
                }
            }
        }

        public async Task<WooTaxClass?> DeleteTaxClassAsync(string taxClassSlug, CancellationToken cancellationToken = default)
        {
            // The slug is URL-encoded with HttpUtility.UrlEncode, which writes spaces as '+'. For
            // example, "reduced rate" becomes "reduced+rate".
            using var httpReq = new HttpRequestMessage(HttpMethod.Delete, "/wp-json/wc/v3/taxes/classes/" + System.Web.HttpUtility.UrlEncode(taxClassSlug) + "?force=1");

            using var httpRsp = await HttpClient.SendAsync(httpReq, cancellationToken)
                .ConfigureAwait(false);
            {
                if (!await httpRsp.EnsureWooSuccessOrNotFoundAsync(cancellationToken).ConfigureAwait(false))
                    return null;

                return await httpRsp.Content.ReadFromJsonAsync<WooTaxClass>(JsonOptions, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Lists every tax rate across pages, skipping null elements.
        /// </summary>
        public async IAsyncEnumerable<WooTaxRate> ListTaxRatesAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            var requestOptions =
                new WooClientPaginatedRequest("/wp-json/wc/v3/taxes");

            await foreach (var record in GetPaginatedAsync<WooTaxRate>(requestOptions, cancellationToken)
                .ConfigureAwait(false))
            {
                if (record is null)
                    continue;

                yield return record;
            }
        }

        /// <summary>
        /// Returns null when the response is rejected as not found. A null body on success throws.
        /// </summary>
        public async Task<WooTaxRate?> TryGetTaxRateAsync(int id, CancellationToken cancellationToken = default)
        {
            using var httpReq = new HttpRequestMessage(HttpMethod.Get, $"/wp-json/wc/v3/taxes/{id}");

            using var httpRsp = await HttpClient.SendAsync(httpReq, cancellationToken)
                .ConfigureAwait(false);
            {
                if (!await httpRsp.EnsureWooSuccessOrNotFoundAsync(cancellationToken)
                        .ConfigureAwait(false))
                    return null;

                return await httpRsp.Content.ReadFromJsonAsync<WooTaxRate>(JsonOptions, cancellationToken)
                        .ConfigureAwait(false)
                    ?? throw new WooPublicException("Il server non ha restituito l'aliquota aggiornata.");
            }
        }

        /// <summary>
        /// A new rate (no Id) first gets its own tax class named after the rate's Name, and the
        /// returned slug is set as the rate's Class. That class is created before the rate is
        /// posted, so it stays even if the rate POST fails. An existing rate keeps its Class and
        /// has its Id moved from the body to the URL.
        /// </summary>
        public async Task<WooTaxRate> PostTaxRateAsync(WooTaxRate remoteTax, CancellationToken cancellationToken)
        {
            using var httpReq = remoteTax.Id is int updateId
                ? new HttpRequestMessage(HttpMethod.Put, $"/wp-json/wc/v3/taxes/{updateId}")
                : new HttpRequestMessage(HttpMethod.Post, "/wp-json/wc/v3/taxes");
            {
                if (remoteTax.Id is null) {
                    var taxClass = await PostTaxClassAsync(new WooTaxClass(remoteTax.Name), cancellationToken)
                        .ConfigureAwait(false);
                    // Non-null here, because PostTaxClassAsync throws instead of returning null.
                    remoteTax = remoteTax with { Class = taxClass!.Slug };
                }

                else
                    remoteTax = remoteTax with { Id = null };

                httpReq.Content = new JsonContent<WooTaxRate>(remoteTax, JsonOptions, JsonMime, cancellationToken);

                using var httpRsp = await HttpClient.SendAsync(httpReq, cancellationToken)
                    .ConfigureAwait(false);
                {
                    await httpRsp.EnsureWooSuccessAsync(cancellationToken)
                        .ConfigureAwait(false);

                    return await httpRsp.Content.ReadFromJsonAsync<WooTaxRate>(JsonOptions, cancellationToken)
                            .ConfigureAwait(false)
                        ?? throw new WooPublicException("Il server non ha restituito l'aliquota aggiornata.");
                }
            }
        }

        /// <summary>
        /// A forced delete. Returns null when the rate is rejected as not found, otherwise the
        /// deleted rate from the body.
        /// </summary>
        public async Task<WooTaxRate?> DeleteTaxRateAsync(int taxRateId, CancellationToken cancellationToken = default)
        {
            using var httpReq = new HttpRequestMessage(HttpMethod.Delete, $"/wp-json/wc/v3/taxes/{taxRateId}?force=1");

            using var httpRsp = await HttpClient.SendAsync(httpReq, cancellationToken).ConfigureAwait(false);
            {
                if (!await httpRsp.EnsureWooSuccessOrNotFoundAsync(cancellationToken)
                    .ConfigureAwait(false))
                    return null;

                return await httpRsp.Content.ReadFromJsonAsync<WooTaxRate>(JsonOptions, cancellationToken)
                    .ConfigureAwait(false);
            }
        }
    }
