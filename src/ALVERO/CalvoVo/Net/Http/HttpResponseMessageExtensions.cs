/*
 * Turns failed HTTP responses into exceptions: when the body deserializes into a
 * WooRemoteException, that is thrown, otherwise the standard status check throws. Both paths
 * attach the request and response to the exception's Data, keyed by their types. The not-found
 * variant returns false instead of throwing for remote errors that IsNotFound accepts.
 */
using ALVERO.CalvoVo.Exceptions;
using System.Net;
using System.Net.Http;

namespace ALVERO.CalvoVo.Net.Http;
public static class HttpResponseMessageExtensions
{
    public static async Task<WooRemoteException?> TryGetWooExceptionAsync(this HttpResponseMessage httpRsp, CancellationToken cancellationToken = default)
    {
        WooRemoteException? ex = null;

        if (!httpRsp.IsSuccessStatusCode) ex = await WooRemoteException.TryDeserializeAsync(httpRsp, cancellationToken).ConfigureAwait(false);
        // Null for success responses and for bodies that don't deserialize.
        if (ex == null) return null;

        ((Exception)ex).Data[typeof(HttpRequestMessage)] = httpRsp.RequestMessage;
        ((Exception)ex).Data[typeof(HttpResponseMessage)] = httpRsp;

        return ex;
    }

    public static async Task EnsureWooSuccessAsync(this HttpResponseMessage httpRsp, CancellationToken cancellationToken = default)
    {
        var wooRemoteEx = await TryGetWooExceptionAsync(httpRsp, cancellationToken).ConfigureAwait(false);
        if (wooRemoteEx != null) throw wooRemoteEx;

        try { httpRsp.EnsureSuccessStatusCode(); }
        catch (HttpRequestException httpReqEx)
        {
            httpReqEx.Data[typeof(HttpRequestMessage)] = httpRsp.RequestMessage;
            httpReqEx.Data[typeof(HttpResponseMessage)] = httpRsp;
            throw;
        }
    }
    public static async Task<bool> EnsureWooSuccessOrNotFoundAsync(this HttpResponseMessage httpRsp, CancellationToken cancellationToken = default)
    {
        if (httpRsp.IsSuccessStatusCode) return true;
        if (httpRsp.StatusCode == HttpStatusCode.NotFound)
        {
            var ex = await TryGetWooExceptionAsync(httpRsp, cancellationToken).ConfigureAwait(false);
            if (ex != null)
            {
                if (IsNotFound(ex)) return false;
                throw ex;
            }
        }
        // A 404 without a parsable remote error reaches here and throws the plain
        // HttpRequestException.
        await EnsureWooSuccessAsync(httpRsp, cancellationToken).ConfigureAwait(false);

        return true; // just in case an exception wasn't thrown
    }

    /// <summary>
    /// A missing status counts as not found, but the no-route code never does, so a 404 from an
    /// absent endpoint still throws.
    /// </summary>
    public static bool IsNotFound(this WooRemoteException wooEx)
        => (wooEx.StatusCode == null || wooEx.StatusCode == HttpStatusCode.NotFound) && wooEx.Code != WooShopClient.WooRestNoRoute;
}
