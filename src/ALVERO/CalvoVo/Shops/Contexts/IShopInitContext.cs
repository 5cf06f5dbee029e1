/*
 * Context exposing logged HttpClient options and a method that configures an HttpClient's user
 * agent.
 */
using PelteVia.Net.Http;

namespace ALVERO.CalvoVo.Shops.Contexts;

public interface IShopInitContext : IBaseShopContext
{
	#region Properties

	LoggedHttpClientOptions HttpClientOptions { get; }
	#endregion

	void ConfigureUserAgent(HttpClient httpClient);
}
