/*
 * Extension that wraps any value in a SetcPayload<T>, handing the optional convention name to its
 * constructor.
 */
using PelteVia.SeTC.Internals.IO;

namespace PelteVia.SeTC.Internals;

internal static class FrameworkExtensions
{
    internal static SetcPayload<T> ToSetcPayload<T>(this T obj, string? convention = default)
        => new(obj, convention);
}
