using PelteVia.Net.Http;
using ALVERO.CalvoVo.Shops.Contexts;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using PelteVia;

namespace ALVERO.CalvoVo.Net.Http;

/// <summary>
/// Fornitore del client HTTP utilizzato per il dialogo con uno shop remoto.
/// </summary>
public class RemoteShopClient : IRemoteShopClient
{
    /// <summary>
    /// Client HTTP instradabile attraverso il logger.
    /// </summary>
    public HttpClient HttpClient { get; }

    /// <summary>
    /// Inizializza il fornitore avvolgendo un <see cref="HttpClient"/> già costruito.
    /// </summary>
    protected RemoteShopClient(HttpClient httpClient) => HttpClient = httpClient;

    /// <summary>
    /// Inizializza il fornitore ricavando il client HTTP dal contesto dello shop.
    /// </summary>
    public RemoteShopClient(IShopInitContext context)
    {
        // The client comes from the shop's options, and the user agent is set before any request
        // is sent.
        HttpClient = new LoggedHttpClient(context.HttpClientOptions);
        context.ConfigureUserAgent(this.HttpClient);
    }

    /// <inheritdoc/>
    public virtual ValueTask DisposeAsync()
    {
        GC.SuppressFinalize(this);
        // Disposes the wrapped HttpClient even when it was passed to the protected constructor, so
        // that client must not be used by anyone else afterwards.
        return HttpClient.ToAsyncDisposable(false).DisposeAsync();
    }
}
