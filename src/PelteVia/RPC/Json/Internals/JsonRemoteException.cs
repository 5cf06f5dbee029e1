using System;
using System.Collections;
using PelteVia.Exceptions;

namespace PelteVia.RPC.Json.Internals;

/// <summary>
/// Un'eccezione emessa da una controparte remota confrontata tramite annessi errore Json
/// (<see cref="JsonInterpolatedException"/>), della quale non ha modo di sapere esplicitamente la
/// classe specifica (perché questa si riferisce ad un'altra assemblea).
/// </summary>
/// <remarks>
/// <para>
/// Pertanto, rappresenta piuttosto un'eccezione generica, affiancata da un riferimento e da
/// informazioni pubblicabili ospitate tramite post-mortem remoti.
/// </para>
/// </remarks>
internal class JsonRemoteException(
    string reference,
    IPublicException? postMortem
) : Exception(DefaultMessage + (postMortem is null or {PublicMessage: null} ? null : $" ({postMortem.PublicMessage})")), IPublicException
{
    // The message is the default text, plus " (public message)" when the post-mortem supplies one.
    private const string DefaultMessage = "Errore riportato dalla controparte remota.";

    // The reference ties this error to the log entry written on the sending side.
    public string Reference { get; } = reference ?? throw new ArgumentNullException(nameof(reference));

    // Only public data goes out. Without a post-mortem it is an empty Hashtable, never null.
    public override IDictionary Data { get; } = postMortem?.PublicData ?? new Hashtable(0);

    // No stack frames from the sending side go over the wire.
    public override string? StackTrace => null;

    // The reference is in ToString, so it reaches the receiver through AsString.
    public override string ToString() => $"{Message}" +
                                         $"\n  Riferimento: {Reference}";

    string? IPublicException.PublicMessage => Message;

    IDictionary IPublicException.PublicData => Data;
}
