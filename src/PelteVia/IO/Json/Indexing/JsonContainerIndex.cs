/*
 * Maps keys to stored JSON values by keeping only each key's JsonContainerPosition in a
 * ConcurrentDictionary. On every lookup or enumeration it pairs that position with the container
 * reader to form a JsonContainerIndexEntry that can read the value. The dictionary passed to the
 * first constructor is kept as is, so additions made to it elsewhere, such as by
 * JsonContainerIndexBuilder, show up in the index.
 */
using System.Collections.Concurrent;

namespace PelteVia.IO.Json.Indexing;

public class JsonContainerIndex<TKey> : IJsonContainerIndex<TKey>
{
    public IJsonContainerReader Container { get; }
    public ConcurrentDictionary<TKey, JsonContainerPosition> Items { get; }

    public JsonContainerIndex(IJsonContainerReader container, ConcurrentDictionary<TKey, JsonContainerPosition> concurrentItems)
    {
        Container = container;
        Items = concurrentItems;
    }

    /// <summary>
    /// Copies the pairs into a new dictionary; a duplicate key among them makes the
    /// ConcurrentDictionary constructor throw ArgumentException.
    /// </summary>
    public JsonContainerIndex(IJsonContainerReader container, IEnumerable<KeyValuePair<TKey, JsonContainerPosition>> items)
        : this(container, new ConcurrentDictionary<TKey, JsonContainerPosition>(items))
    {
    }
    
    public JsonContainerIndex(IJsonContainerReader container)
        : this(container, new ConcurrentDictionary<TKey, JsonContainerPosition>())
    {
    }

    public int Count => Items.Count;

    public bool ContainsKey(TKey key) => Items.ContainsKey(key);

    public bool TryGetValue(TKey key, out JsonContainerIndexEntry value)
    {
        var result = Items.TryGetValue(key, out var position);
        // A missing key yields default, whose null reader makes Position throw and ReadAsync fault
        // with KeyNotFoundException.
        value = !result ? default : new JsonContainerIndexEntry(Container, position);
        return result;
    }

    public JsonContainerIndexEntry this[TKey key] =>
        TryGetValue(key, out var value) ? value : throw new KeyNotFoundException();

    public IEnumerable<TKey> Keys => Items.Keys;
    /// <summary>
    /// Goes through the enumerator, so each value is a fresh entry built from the current position.
    /// </summary>
    public IEnumerable<JsonContainerIndexEntry> Values => this.Select(kvp => kvp.Value);

    /// <summary>
    /// Adapts the dictionary's position enumerator, building a new entry each time Current is read.
    /// </summary>
    private readonly struct Enumerator : IEnumerator<KeyValuePair<TKey, JsonContainerIndexEntry>>
    {
        private readonly IJsonContainerReader _container;
        private readonly IEnumerator<KeyValuePair<TKey, JsonContainerPosition>> _posEnumerator;

        public Enumerator(IJsonContainerReader container,
            IEnumerator<KeyValuePair<TKey, JsonContainerPosition>> posEnumerator)
        {
            _container = container;
            _posEnumerator = posEnumerator;
        }

        public KeyValuePair<TKey, JsonContainerIndexEntry> Current
            => new(_posEnumerator.Current.Key,
                new JsonContainerIndexEntry(_container, _posEnumerator.Current.Value));

        object System.Collections.IEnumerator.Current => Current;
        public bool MoveNext() => _posEnumerator.MoveNext();
        public void Reset() => _posEnumerator.Reset();
        public void Dispose() => _posEnumerator.Dispose();
    }

    public IEnumerator<KeyValuePair<TKey, JsonContainerIndexEntry>> GetEnumerator()
        => new Enumerator(Container, Items.GetEnumerator());

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
