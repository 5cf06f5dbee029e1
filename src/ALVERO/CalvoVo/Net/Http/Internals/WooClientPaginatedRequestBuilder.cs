/*
 * Signature for building the HTTP request for one page of a paginated Woo request, given the
 * request options and shop parameters.
 */
using ALVERO.CalvoVo.Data.Evo.Model;

namespace ALVERO.CalvoVo.Net.Http.Internals;

public delegate HttpRequestMessage WooClientPaginatedRequestBuilder(WooClientPaginatedRequest options, EvoShopParameters shopParameters, int page);
