using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace PelteVia.Collections;

/// <summary>
/// Extensions for <see cref="IList{T}"/>.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public static class ListExtensions
{
    /// <summary>
    /// Inserts the elements of a collection into the <see cref="IList{T}"/> at the specified index.
    /// </summary>
    /// <typeparam name="T">The type to add.</typeparam>
    /// <param name="list">The list in which insert items.</param>
    /// <param name="index">The index at which the new elements should be inserted.</param>
    /// <param name="range">The collection whose elements should be inserted into the <see cref="IList{T}"/>. The collection itself cannot be <see langword="null"/>, but it can contain elements that are null, if type <typeparamref name="T"/> is a reference type.</param>
    public static void InsertRange<T>(this IList<T> list, int index, IEnumerable<T> range)
    {
        // Both arguments are checked before inserting, so a null argument never causes a partial
        // insert.
        if (range is null) throw new ArgumentNullException(nameof(range));
        if (list is null) throw new ArgumentNullException(nameof(list));
        if (list is List<T> l)
        {
            // List<T>.InsertRange validates index against the list before inserting.
            l.InsertRange(index, range);
            return;
        }
        // Index is advanced after each insert so the elements keep their source order, e.g.
        // inserting [x, y] at 1 into [a, b] gives [a, x, y, b].
        foreach (var e in range) list.Insert(index++, e);
    }

    /// <summary>
    /// Inserts an array of elements into the <see cref="IList{T}"/> at the specified index.
    /// </summary>
    /// <typeparam name="T">The type to add.</typeparam>
    /// <param name="list">The list in which insert items.</param>
    /// <param name="index">The index at which the new elements should be inserted.</param>
    /// <param name="range">The array whose elements should be inserted into the <see cref="IList{T}"/>. The array itself cannot be <see langword="null"/>, but it can contain elements that are null, if type <typeparamref name="T"/> is a reference type.</param>
    public static void InsertRange<T>(this IList<T> list, int index, params T[] range)
    {
        // The cast picks the IEnumerable overload; without it the call would bind back to this
        // params overload.
        list.InsertRange(index, (IEnumerable<T>)range);
    }
}
