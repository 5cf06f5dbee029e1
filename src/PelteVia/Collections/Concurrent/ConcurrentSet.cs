/*
 * Keeps a set of distinct items that several threads can add, remove and test at once by storing
 * each item as a key of a ConcurrentDictionary. Every member forwards to that dictionary, so its
 * comparer decides what counts as a duplicate. Enumeration goes through a wrapper that yields only
 * the keys, and CopyTo walks that same enumeration.
 */
using System.Collections.Concurrent;

namespace PelteVia.Collections.Concurrent;

/// <summary>
/// Rappresenta un insieme sicuro per l'accesso da più thread.
/// </summary>
/// <typeparam name="T">
/// Il tipo degli elementi dell'insieme.
/// </typeparam>
public class ConcurrentSet<T> : ICollection<T> {
    /// <summary>
    /// Keys are the set's members; the value slot carries nothing and is always written as default.
    /// </summary>
    private readonly ConcurrentDictionary<T, Empty> _internalDict;

    #region Constructors

    public ConcurrentSet() {
        _internalDict = new ConcurrentDictionary<T, Empty>();
    }

    public ConcurrentSet(IEqualityComparer<T> comparer)
        : this(0, Array.Empty<T>(), comparer) {
    }

    /// <summary>
    /// Passing -1 selects default concurrency in the main constructor.
    /// </summary>
    public ConcurrentSet(IEnumerable<T> enumerable, IEqualityComparer<T>? comparer = null)
        : this(-1, enumerable, comparer) {
    }

    public ConcurrentSet(int concurrencyLevel, IEqualityComparer<T>? comparer = null)
        : this(concurrencyLevel, Array.Empty<T>(), comparer) {
    }

    public ConcurrentSet(int concurrencyLevel, IEnumerable<T> enumerable, IEqualityComparer<T>? comparer = null) {
        comparer ??= EqualityComparer<T>.Default;

        // A count of -1 means the size can't be learned without enumerating, so the input is then
        // treated as possibly non-empty; a lazy LINQ query, for example, gets -1 and goes through
        // Distinct.
        if (!enumerable.TryGetNonEnumeratedCount(out int count))
            count = -1;

        // The pairs are lazy, so Distinct and the input are enumerated only when the dictionary
        // constructor consumes them.
        var pairs = count == 0
            ? Array.Empty<KeyValuePair<T, Empty>>()
            : enumerable.Distinct(comparer).Select(item => new KeyValuePair<T, Empty>(item, default));

        // A level below 1 means default concurrency. Duplicates under the comparer are collapsed
        // before building from pairs, the way Add ignores them.
        _internalDict = concurrencyLevel < 1
            ? count == 0
                ? new ConcurrentDictionary<T, Empty>(comparer)
                : new ConcurrentDictionary<T, Empty>(pairs, comparer)
            : new ConcurrentDictionary<T, Empty>(concurrencyLevel, pairs, comparer);
    }

    public ConcurrentSet(int concurrencyLevel, int capacity, IEqualityComparer<T>? comparer = null) {
        comparer ??= EqualityComparer<T>.Default;

        _internalDict = new ConcurrentDictionary<T, Empty>(concurrencyLevel, capacity, comparer);
    }

    #endregion

    /// <inheritdoc />
    public bool Add(T item) => _internalDict.TryAdd(item, default);


    /// <summary>
    /// The interface's Add returns void, so a duplicate is dropped here without reporting false.
    /// </summary>
    void ICollection<T>.Add(T item) => Add(item);

    /// <inheritdoc />
    public void Clear() => _internalDict.Clear();

    /// <inheritdoc />
    public bool Contains(T item) => _internalDict.ContainsKey(item);

    /// <inheritdoc />
    /// <param name="array">
    /// Rappresenta l'array di copia degli elementi.
    /// </param>
    /// <param name="arrayIndex">
    /// Rappresenta l'indice, in forma <see cref="Int32"/>, relativo all'inizio
    /// della copia.
    /// </param>
    public void CopyTo(T[] array, int arrayIndex = 0) {
        if (array is null) throw new ArgumentNullException(nameof(array));
        if (arrayIndex < 0) throw new ArgumentOutOfRangeException(nameof(arrayIndex));

        // The dictionary's enumerator does not freeze the contents, so items that other threads
        // add or remove during the copy may or may not be written.
        using var enumerator = GetEnumerator();
        while (enumerator.MoveNext()) {
            // Bounds are checked per element, so a too-short array gets its leading slots filled
            // before the exception: length 3, index 1 and three items write slots 1 and 2, then
            // the third item finds 3 <= 3 and throws.
            if (array.Length <= arrayIndex)
                throw new ArgumentException("L'array non è sufficientemente grande per contenere tutti gli elementi dell'insieme.",
                                            nameof(array));
            array[arrayIndex++] = enumerator.Current;
        }
    }

    /// <inheritdoc />
    public bool Remove(T item) => _internalDict.TryRemove(item, out _);

    public int Count => _internalDict.Count;

    bool ICollection<T>.IsReadOnly => false;


    /// <inheritdoc />
    public IEnumerator<T> GetEnumerator() => new Enumerator(_internalDict.GetEnumerator());


    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();


    /// <summary>
    /// Exposes only each pair's key; it is boxed when returned as IEnumerator&lt;T&gt;.
    /// </summary>
    private readonly struct Enumerator : IEnumerator<T> {
        private readonly IEnumerator<KeyValuePair<T, Empty>> _enumerator;

        public Enumerator(IEnumerator<KeyValuePair<T, Empty>> enumerator) {
            _enumerator = enumerator;
        }


        public T Current => _enumerator.Current.Key;


        object System.Collections.IEnumerator.Current => Current!;


        public bool MoveNext() => _enumerator.MoveNext();

        public void Reset() => _enumerator.Reset();

        public void Dispose() => _enumerator.Dispose();
    }
}
