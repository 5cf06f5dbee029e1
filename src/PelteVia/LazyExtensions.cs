/*
 * Reads a Lazy<T> value only when it has already been created, so neither method runs the value
 * factory. When no value exists yet, both give default. A null Lazy throws ArgumentNullException.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace PelteVia;

[EditorBrowsable(EditorBrowsableState.Never)]
public static class LazyExtensions
{
    public static bool TryGetValue<T>(this Lazy<T> lazy, [NotNullWhen(true)] out T? value)
    {
        if (lazy is null)
        {
            throw new ArgumentNullException(nameof(lazy));
        }

        var isValueCreated = lazy.IsValueCreated;
        value = isValueCreated ? lazy.Value : default;
        return isValueCreated;
    }

    public static T? GetValueOrDefault<T>(this Lazy<T> lazy)
    {
        return lazy.TryGetValue(out var value) ? value : default;
    }
}
