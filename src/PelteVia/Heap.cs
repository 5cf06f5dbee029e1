using System.Runtime.CompilerServices;

namespace PelteVia;

/// <summary>
/// Keeps a <typeparamref name="T"/> value.
/// </summary>
/// <typeparam name="T"></typeparam>
public sealed class Heap<T>
{
    /// <summary>
    /// The kept value.
    /// </summary>
    public T Value;

    /// <summary>
    /// Initializes a new instance of a <see cref="Heap{T}"/> with a <see langword="default"/> value.
    /// </summary>
    public Heap() { }

    /// <summary>
    /// Initializes a new instance of a <see cref="Heap{T}"/> with the given value.
    /// </summary>
    /// <param name="value"></param>
    public Heap(T value) => Value = value;

    /// <summary>
    /// Obtains the value from the given <paramref name="heap"/>.<br/>
    /// Converts implicitly.
    /// </summary>
    /// <param name="heap"></param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static implicit operator T(Heap<T> heap) => heap.Value;
}
