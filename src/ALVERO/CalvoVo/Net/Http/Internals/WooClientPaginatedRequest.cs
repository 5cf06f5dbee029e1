/*
 * Describes a paged shop request, from its method and URI to how page and page-size query
 * parameters are named, and builds the HTTP message for each page.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using ALVERO.CalvoVo.Data.Evo.Model;
using PelteVia.Net.Http;

namespace ALVERO.CalvoVo.Net.Http.Internals
{
	public record WooClientPaginatedRequest(HttpMethod Method, RelativeUriBuilder Uri)
	{
		public int? PerPage { get; init; }
		public JsonSerializerOptions SerializerOptions { get; init; } = WooJsonOptions.Default;
		/// <summary>
		/// Called once per page with these options, the shop parameters and the page number; swap
		/// it to change how each page request is formed.
		/// </summary>
		public WooClientPaginatedRequestBuilder RequestBuilder { get; init; } = DefaultRequestBuilder;
		public string PageParam { get; init; } = "page";
		public string PerPageParam { get; init; } = "per_page";
		
		public WooClientPaginatedRequest(HttpMethod method, Uri requestUri)
			: this(method, new RelativeUriBuilder(requestUri)) {}
		public WooClientPaginatedRequest(HttpMethod method, string requestUri)
			: this(method, new RelativeUriBuilder(requestUri)) {}
		public WooClientPaginatedRequest(Uri requestUri)
			: this(HttpMethod.Get, requestUri) {}
		public WooClientPaginatedRequest(string requestUri)
			: this(HttpMethod.Get, requestUri) {}
		
		private static HttpRequestMessage DefaultRequestBuilder(
			WooClientPaginatedRequest options,
			EvoShopParameters shopParameters,
			int page
		) {
			RelativeUriBuilder uri = options.Uri;
			// Both parameters are removed before being added, so the URI carries one value of each
			// even if the given URI already had them.
			uri.Query.RemoveAll(options.PerPageParam);
			uri.Query.RemoveAll(options.PageParam);
			uri.Query.Add(
				options.PerPageParam,
				$"{options.PerPage ?? shopParameters.GetWooMaxPerPage(100)}"
			);
			uri.Query.Add(options.PageParam, $"{page}");
			return new HttpRequestMessage(options.Method, uri.Uri);
		}
	}
}
