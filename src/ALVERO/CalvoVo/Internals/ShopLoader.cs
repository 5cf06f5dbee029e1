using EvoWorkhorse.Abstractions;
using EvoWorkhorse.Abstractions.Data;

using ALVERO.CalvoVo.Data.Evo.Internals.Sql;
using ALVERO.CalvoVo.Data.Evo.Model;
using ALVERO.CalvoVo.Exceptions;
using ALVERO.CalvoVo.Shops;

using PelteVia.Data;
using PelteVia.Exceptions;
using PelteVia.Linq;
using PelteVia.Threading;

using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace ALVERO.CalvoVo.Internals;

/// <summary>
/// Fornisce metodi di utilità per caricare i parametri di connessione dei negozi salvati nel database di Evo.
/// </summary>
internal sealed class ShopLoader(
    IServiceProvider serviceProvider,
    IEvoDatabasePool evoDbPool,
    IEvoSession evoSession,
    ShopLogger shopLogger,
    IEnumerable<RemoteShopBuilder> shopBuilders
) : IAsyncDisposable
{
    private readonly ConcurrentDictionary<int, RemoteShop> _shopCache = new();

    /// <summary>
    /// Materialized once, so every lookup tries the same builders in the same order, and Count can
    /// size the error list.
    /// </summary>
    private readonly IReadOnlyCollection<RemoteShopBuilder> _shopBuilders = shopBuilders.AsCollection();

    /// <summary>
    /// Cerca i parametri di connessione del negozio con l'id specificato.
    /// </summary>
    public async Task<EvoShopParameters?> TryGetShopAsync(int shopId, CancellationToken cancellationToken = default)
    {
        var cnn = await evoDbPool.Latest.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var cnnScope = cnn.ConfigureAwait(false);
        var scp = await cnn.BeginScopeAsync(cancellationToken);
        await using var sel = new EvoSqlSelectShopScope(scp);
        return await sel.GetAsync(evoSession, shopId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Cerca i parametri di connessione del negozio con l'id specificato.
    /// </summary>
    /// <exception cref="PublicException">Il negozio non è disponibile.</exception>
    public async Task<EvoShopParameters> GetShopAsync(int shopId, CancellationToken cancellationToken = default)
    {
        return await TryGetShopAsync(shopId, cancellationToken).ConfigureAwait(false)
            ?? throw new PublicException($"Negozio #{shopId} inesistente.", new KeyNotFoundException());
    }

    /// <summary>
    /// Restituisce i parametri di connessione di tutti i negozi disponibili.
    /// </summary>
    public async IAsyncEnumerable<EvoShopParameters> ListShopsAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // In an async iterator the connection stays open until enumeration completes or the
        // enumerator is disposed.
        var cnn = await evoDbPool.Latest.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var cnnScope = cnn.ConfigureAwait(false);
        var scp = await cnn.BeginScopeAsync(cancellationToken);
        await using var sel = new EvoSqlSelectShopScope(scp);

        await foreach (var record in sel.ListAsync(evoSession, cancellationToken).ConfigureAwait(false))
        {
            yield return record;
        }
    }

    /// <summary>
    /// Cerca una strategia remota compatibile coi parametri del negozio specificato.
    /// </summary>
    public RemoteShop? TryGetRemoteShop(EvoShopParameters shopParameters)
    {
        // A cached client is reused only while its parameters compare equal to the ones passed in;
        // otherwise a new one is built and replaces it.
        if (_shopCache.TryGetValue(shopParameters.Id, out var cachedShop)
            && cachedShop.Parameters == shopParameters)
        {
            return cachedShop;
        }

        // Failures are collected rather than thrown, so a later builder can still succeed; the
        // first builder returning a client wins and earlier failures are dropped.
        var exceptions = new List<Exception>(_shopBuilders.Count);

        foreach (var shopBuilder in _shopBuilders)
        {
            try
            {
                var shopClient = shopBuilder(shopParameters, serviceProvider);
                // A null client means this builder does not support these parameters, so the next
                // one is tried.
                if (shopClient == null)
                {
                    continue;
                }

                shopClient.Logger = shopLogger.CreateLogger(shopClient);
                // Replacing an outdated client starts its disposal without awaiting it.
                while (true)
                {
                    if (_shopCache.TryGetValue(shopParameters.Id, out var oldShop))
                    {
                        if (oldShop.Parameters == shopParameters)
                        {
                            _ = shopClient.DisposeAsync();
                            return oldShop;
                        }

                        if (_shopCache.TryUpdate(shopParameters.Id, shopClient, oldShop))
                        {
                            _ = oldShop.DisposeAsync();
                            return shopClient;
                        }
                    }
                    else if (_shopCache.TryAdd(shopParameters.Id, shopClient))
                    {
                        return shopClient;
                    }
                }
            }
            catch (Exception ex)
            {
                exceptions.Add(ex);
            }
        }

        // Reached only when no builder returned a client: collected failures are rethrown wrapped,
        // otherwise null means the shop is unsupported.
        if (exceptions.ToAggregateOrSimplified() is { } aggregate)
        {
            throw new CalvoVoException(
                shopParameters,
                "Errore durante l'inizializzazione del negozio.",
                aggregate);
        }

        return null;
    }

    /// <summary>
    /// Restituisce una strategia remota compatibile coi parametri del negozio specificato.
    /// </summary>
    /// <exception cref="PublicException">La strategia remota non è disponibile.</exception>
    public RemoteShop GetRemoteShop(EvoShopParameters shopParameters)
    {
        return TryGetRemoteShop(shopParameters)
            ?? throw new PublicException($"Negozio #{shopParameters} non supportato.");
    }

    /// <summary>
    /// Cerca una strategia remota compatibile coi parametri del negozio specificato.
    /// </summary>
    public async Task<RemoteShop?> TryGetRemoteShopAsync(int shopId, CancellationToken cancellationToken = default)
    {
        // An unknown id gives null instead of an exception.
        if ((await TryGetShopAsync(shopId, cancellationToken).ConfigureAwait(false)) is not { } shopParameters)
        {
            return null;
        }

        return TryGetRemoteShop(shopParameters);
    }

    /// <summary>
    /// Restituisce una strategia remota compatibile coi parametri del negozio specificato.
    /// </summary>
    /// <exception cref="PublicException">La strategia remota non è disponibile.</exception>
    public async Task<RemoteShop> GetRemoteShopAsync(int shopId, CancellationToken cancellationToken = default)
    {
        var shopParameters = await GetShopAsync(shopId, cancellationToken).ConfigureAwait(false);
        return GetRemoteShop(shopParameters);
    }

    public ValueTask DisposeAsync()
    {
        // Disposes all cached clients concurrently and completes when every disposal has finished.
        return new(_shopCache.Values.Select(shop => shop.DisposeAsync().AsTask()).WhenAll());
    }
}
