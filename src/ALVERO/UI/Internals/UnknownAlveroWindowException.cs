/*
 * ArgumentException for an event aimed at an unregistered window id.
 */
namespace ALVERO.UI.Internals;

using System;
using System.Runtime.CompilerServices;

internal class UnknownAlveroWindowException : ArgumentException
{
    /// <summary>
    /// CallerMemberName fills eventName with the calling member's name unless a caller passes one.
    /// </summary>
    public UnknownAlveroWindowException(uint wndId,
        string paramName = "wndId",
        [CallerMemberName] string? eventName = null)
        : base($"Richiamato evento {eventName} per la finestra #{wndId} non registrata.", paramName)
    {
    }
}
