using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PelteVia;

[EditorBrowsable(EditorBrowsableState.Never)]
public static class ObjectExtensions
{
    /// <summary>
    /// Returns the source and assigns it to the target.
    /// </summary>
    /// <typeparam name="T">The type of the source.</typeparam>
    public static T ToVar<T>(this T source, out T target)
    {
        // Lets a fluent chain capture an intermediate value without breaking the expression.
        return target = source;
    }

    /// <summary>
    /// Returns the source and assigns the transformed result to the target.
    /// </summary>
    /// <typeparam name="T">The type of the source.</typeparam>
    /// <typeparam name="TOut">The type of the target.</typeparam>
    public static T ToVar<T, TOut>(this T source, out TOut target, Func<T, TOut> transform)
    {
        if (transform is null)
        {
            throw new ArgumentNullException(nameof(transform));
        }

        // The transform's result goes only to target. The original source is returned so the chain
        // continues on it.
        target = transform(source);
        return source;
    }

    /// <summary>
    /// Returns the source and assigns the transformed target.
    /// </summary>
    public static T ToVar<T>(this T source, out T target, Action<T> configure)
    {
        target = source;
        // A null configure skips configuration. Configuring a value type acts on a copy, so
        // changes reach neither target nor the return value.
        configure?.Invoke(target);
        return source;
    }
}
