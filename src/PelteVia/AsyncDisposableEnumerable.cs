/*
 * Pairs a sequence of async disposables with the hints used to dispose them. Enumeration reads the
 * wrapped sequence directly, and DisposeAsync passes the whole sequence and the hints to
 * DisposeAllAsync. Equality and hash code come from the sequence alone, so two wrappers over the
 * same sequence with different hints compare equal.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PelteVia;

public readonly struct AsyncDisposableEnumerable<T> : IAsyncDisposableEnumerable<T>, IEquatable<IEnumerable<T>>, IEquatable<AsyncDisposableEnumerable<T>> where T : IAsyncDisposable
{
    internal AsyncDisposableEnumerable(IEnumerable<T> disposables, DisposeAllAsyncHints hints)
    {
        _disposables = disposables;
        _hints = hints;
    }

    public IEnumerator<T> GetEnumerator() => _disposables.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => _disposables.GetEnumerator();

    public async ValueTask DisposeAsync()
    {
        await _disposables.DisposeAllAsync(_hints).ConfigureAwait(false);
    }

    public override int GetHashCode() => _disposables.GetHashCode();
    public override bool Equals(object? obj) => _disposables.Equals(obj);

    public bool Equals(IEnumerable<T>? other) => _disposables.Equals(other);
    /// <summary>
    /// Compares against the other wrapper's inner sequence, not against the wrapper itself.
    /// </summary>
    public bool Equals(AsyncDisposableEnumerable<T> other) => Equals(other._disposables);

    public static bool operator ==(AsyncDisposableEnumerable<T> left, AsyncDisposableEnumerable<T> right) => left.Equals(right);
    public static bool operator !=(AsyncDisposableEnumerable<T> left, AsyncDisposableEnumerable<T> right) => !(left == right);

    private readonly IEnumerable<T> _disposables;
    private readonly DisposeAllAsyncHints _hints;
}
