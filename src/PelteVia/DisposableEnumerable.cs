/*
 * Synchronous counterpart of the async wrapper. It wraps a sequence of IDisposable items and
 * rejects a null sequence. It enumerates the sequence directly and disposes the items through
 * DisposeAll. Equality and hash code come from the wrapped sequence alone.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace PelteVia;

public readonly struct DisposableEnumerable<T> : IDisposableEnumerable<T>, IEquatable<IEnumerable<T>>, IEquatable<DisposableEnumerable<T>> where T : IDisposable
{
    internal DisposableEnumerable(IEnumerable<T> enumerable)
    {
        _enumerable = enumerable ?? throw new ArgumentNullException(nameof(enumerable));
    }

    public IEnumerator<T> GetEnumerator() => _enumerable.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => _enumerable.GetEnumerator();
    public void Dispose() => _enumerable.DisposeAll();

    public override int GetHashCode() => _enumerable.GetHashCode();

    public bool Equals(IEnumerable<T>? other) => _enumerable.Equals(other);
    /// <summary>
    /// Compares with the other wrapper's inner sequence, not with the wrapper.
    /// </summary>
    public bool Equals(DisposableEnumerable<T> other) => Equals(other._enumerable);
    public override bool Equals(object? obj) => _enumerable.Equals(obj);

    public static bool operator ==(DisposableEnumerable<T> left, DisposableEnumerable<T> right) => left.Equals(right);
    public static bool operator !=(DisposableEnumerable<T> left, DisposableEnumerable<T> right) => !(left == right);

    private readonly IEnumerable<T> _enumerable;
}
