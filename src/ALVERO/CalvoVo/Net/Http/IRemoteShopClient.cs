/*
 * Connection to a remote shop that exposes its HttpClient and is disposed asynchronously.
 */
using System.Net.Http;

namespace ALVERO.CalvoVo.Net.Http;

public interface IRemoteShopClient : IAsyncDisposable
{
	HttpClient HttpClient { get; }
}
