using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace PelteVia.Collections;

/// <summary>
/// Extensions for <see cref="ICollection{T}"/>.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public static class CollectionExtensions
{
    /// <summary>
    /// Adds the elements of the specified collection to the end of the <see cref="ICollection{T}"/>.
    /// </summary>
    /// <typeparam name="T">The type to add.</typeparam>
    /// <param name="collection">The collection to be extended.</param>
    /// <param name="range">The collection whose elements should be added to the end of the <see cref="ICollection{T}"/>. The collection itself cannot be <see langword="null"/>, but it can contain elements that are null, if type <typeparamref name="T"/> is a reference type.</param>
    public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> range)
    {
        // Both arguments are checked before anything is added, so a null argument never causes a
        // partial add.
        if (range is null) throw new ArgumentNullException(nameof(range));
        if (collection is null) throw new ArgumentNullException(nameof(collection));
        // List<T> gets its own AddRange, which can grow capacity once when the range is a
        // collection.
        if (collection is List<T> list)
        {
            list.AddRange(range);
            return;
        }
        // Any other collection adds one element at a time; an exception in the enumeration leaves
        // the earlier elements added.
        foreach (var e in range) collection.Add(e);
    }

    /// <summary>
    /// Adds an array of elements to the end of the <see cref="ICollection{T}"/>.
    /// </summary>
    /// <typeparam name="T">The type to add.</typeparam>
    /// <param name="collection">The collection to be extended.</param>
    /// <param name="range">The array whose elements should be added to the end of the <see cref="ICollection{T}"/>. The array itself cannot be <see langword="null"/>, but it can contain elements that are null, if type <typeparamref name="T"/> is a reference type.</param>
    public static void AddRange<T>(this ICollection<T> collection, params T[] range)
    {
        // The cast picks the IEnumerable overload; without it the call would bind back to this
        // params overload.
        collection.AddRange((IEnumerable<T>)range);
    }
}
