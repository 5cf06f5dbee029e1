/*
 * Turns a failed WooCommerce HTTP response with a JSON body of code, message and data into an
 * exception. TryDeserializeAsync reads the body and takes the status from data["status"] when that
 * value is an Int32, otherwise from the response. It then picks a type: 401 or 403 give the
 * authentication exception, 400 or 404 the unsupported one, and any other status the base type.
 * The local text becomes PublicMessage, and the exception message adds the remote text after it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using PelteVia.Exceptions;
using PelteVia.Threading;

namespace ALVERO.CalvoVo.Exceptions;

/// <summary>
/// Segnala un errore riportato da WooCommerce in risposta a una chiamata API.
/// </summary>
public partial class WooRemoteException : HttpRequestException, IPublicException
{
    private const String DefaultMessage = "Errore del server";
    protected const String WordpressLoginHelpLink = WooPublicException.WordpressLoginHelpLink;
    public String Code { get; }
    public String? RemoteMessage { get; }

    public String PublicMessage { get; }
    public IDictionary? PublicData { get; init; }

    public IReadOnlyDictionary<String, Object?>? Data { get; }

    /// <summary>
    /// Used for statuses with no specific subclass, so they get the generic server-error text.
    /// </summary>
    private WooRemoteException(Int32 statusCode, String code, String remoteMessage, IReadOnlyDictionary<String, Object?> data)
        : this(DefaultMessage, statusCode, code, remoteMessage, data) { }

    /// <summary>
    /// The public message is the local one; the exception message adds the remote one.
    /// </summary>
    protected WooRemoteException(String message, Int32 statusCode, String code, String? remoteMessage, IReadOnlyDictionary<String, Object?>? data)
        : base(FuseMessages(message, remoteMessage), null, (HttpStatusCode)statusCode)
    {
        PublicMessage = message;
        Code = code;
        RemoteMessage = remoteMessage;
        Data = data;
    }

    public static async Task<WooRemoteException?> TryDeserializeAsync(HttpResponseMessage httpRsp, CancellationToken cancellationToken)
    {
        // Only failed responses with a JSON media type are inspected; every other case returns
        // null instead of an exception.
        if (httpRsp.IsSuccessStatusCode) return null;
        if (httpRsp.Content.Headers.ContentType?.MediaType?.Contains("json") != true) return null;
        var errData = await httpRsp.Content.ReadFromJsonAsync<WooRemoteErrorData>(cancellationToken).IgnoreFaultedAsync().ConfigureAwait(false);
        if (errData is null) return null;
        // An Int32 under "status" in the error data takes precedence over the HTTP status code of
        // the response.
        var statusCode = errData.Data["status"] is Int32 st ? st : (Int32)httpRsp.StatusCode;
        return statusCode switch
        {
            (Int32)HttpStatusCode.Unauthorized or (Int32)HttpStatusCode.Forbidden => new WooRemoteAuthenticationException(statusCode, errData.Code, errData.Message, errData.Data),
            (Int32)HttpStatusCode.BadRequest or (Int32)HttpStatusCode.NotFound => new WooRemoteUnsupportedException(statusCode, errData.Code, errData.Message, errData.Data),
            _ => new WooRemoteException(statusCode, errData.Code, errData.Message, errData.Data)
        };
    }

    /// <summary>
    /// With message "Errore del server" and remote text "Not found", the result is "Errore del
    /// server: Not found"; a null remote text leaves the message unchanged.
    /// </summary>
    private static String FuseMessages(String message, String? remoteMessage) => remoteMessage is null ? message : (message + ": " + remoteMessage);

    /// <summary>
    /// Read through ReadFromJsonAsync's web defaults, so the JSON names code, message and data
    /// match these properties case-insensitively.
    /// </summary>
    private record WooRemoteErrorData(String Code, String Message, Dictionary<String, Object?> Data);
}
