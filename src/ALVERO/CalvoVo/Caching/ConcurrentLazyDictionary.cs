/*
 * Stores each value of a concurrent dictionary inside a Lazy<TValue>, so the base type's atomic
 * insert and replace still apply while value factories run only when a caller reads the Value of
 * the entry that was stored. The public methods and the explicit IDictionary and
 * IReadOnlyDictionary members wrap incoming values or factories in Lazy objects on the way in and
 * read .Value on the way out, and the nested adapter does the same for enumeration. Because these
 * members hide the base ones with new or are explicit interface implementations, a reference typed
 * as ConcurrentDictionary<TKey, Lazy<TValue>> sees the Lazy objects themselves.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;

using static System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes;

namespace ALVERO.CalvoVo.Caching {
    public class ConcurrentLazyDictionary<TKey, TValue> : ConcurrentDictionary<TKey, Lazy<TValue>>, IDictionary<TKey, TValue>, IReadOnlyDictionary<TKey, TValue> {

        /// <summary>
        /// Under contention ConcurrentDictionary may call the add or update delegate more than
        /// once, but those delegates only build Lazy wrappers. The user factory runs when .Value is
        /// read on the Lazy that was stored. A Lazy built from a factory with the default mode runs
        /// it at most once and rethrows a cached exception on later reads. The update wrapper reads
        /// previous.Value inside the new Lazy, so the old value is computed then if it was still
        /// pending.
        /// </summary>
        public new TValue AddOrUpdate(TKey key, Func<TKey, TValue> addFactory, Func<TKey, TValue, TValue> updateFactory) {
            return base.AddOrUpdate(
                key,
                addKey => new(() => addFactory(addKey)),
                (updKey, previous) => new(() => updateFactory(updKey, previous.Value))
            ).Value;
        }

        /// <summary>
        /// Captures factoryArgument in closures and forwards to the overload above, so it shares
        /// that overload's lazy behaviour.
        /// </summary>
        public TValue AddOrUpdate<TArg>(TKey key, Func<TKey, TArg, TValue> addFactory, Func<TKey, TValue, TArg, TValue> updateFactory, TArg factoryArgument) {
            return AddOrUpdate(
                key,
                addKey => addFactory(addKey, factoryArgument),
                (updKey, previous) => updateFactory(updKey, previous, factoryArgument)
            );
        }

        /// <summary>
        /// addValue is stored in a pre-initialized Lazy, so reading it runs no code; only the
        /// update path is deferred.
        /// </summary>
        public TValue AddOrUpdate(TKey key, TValue addValue, Func<TKey, TValue, TValue> updateFactory) {
            return base.AddOrUpdate(
                key,
                new Lazy<TValue>(addValue),
                (updKey, previous) => new Lazy<TValue>(() => updateFactory(updKey, previous.Value))
            ).Value;
        }

        /// <summary>
        /// Several Lazy objects may be built under contention, but only the stored one is returned
        /// and evaluated, so valueFactory runs once per stored entry.
        /// </summary>
        public new TValue GetOrAdd(TKey key, Func<TKey, TValue> valueFactory) {
            return base.GetOrAdd(key, addKey => new Lazy<TValue>(() => valueFactory(addKey))).Value;
        }
        public TValue GetOrAdd<TArg>(TKey key, Func<TKey, TArg, TValue> valueFactory, TArg factoryArgument) {
            return GetOrAdd(key, addKey => valueFactory(addKey, factoryArgument));
        }
        public TValue GetOrAdd(TKey key, TValue value) {
            return base.GetOrAdd(key, new Lazy<TValue>(value)).Value;
        }

        /// <summary>
        /// Writes through the base indexer, so an existing entry for key is replaced.
        /// </summary>
        public void Add(TKey key, TValue value) {
            base[key] = new(value);
        }
        
        public void Add(KeyValuePair<TKey, TValue> item) {
            Add(item.Key, item.Value);
        }
        /// <summary>
        /// Forces evaluation of the stored value. Two nulls count as equal; otherwise the stored
        /// value's Equals decides, so an entry holding null never matches a non-null item.
        /// </summary>
        public new bool Contains(KeyValuePair<TKey, TValue> item) {
            return TryGetValue(item.Key, out Lazy<TValue>? lazyValue)
                ? (item.Value is null ? lazyValue.Value is null : lazyValue.Value is not null && lazyValue.Value.Equals(item.Value))
                : false;
        }

        public bool Remove(TKey key) {
            return TryRemove(key, out _);
        }

        public bool Remove(KeyValuePair<TKey, TValue> item) {
            return TryRemove(item.Key, out _);
        }

        public bool TryAdd(TKey key, TValue value) {
            return base.TryAdd(key, new(value));
        }

        /// <summary>
        /// Takes a snapshot with ToArray, then evaluates every Lazy before copying, so any pending
        /// factory runs here.
        /// </summary>
        void ICollection<KeyValuePair<TKey, TValue>>.CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex) {
            ToArray().Select(kvp => new KeyValuePair<TKey, TValue>(kvp.Key, kvp.Value.Value)).ToArray().CopyTo(array, arrayIndex);
        }

        IEnumerator<KeyValuePair<TKey, TValue>> IEnumerable<KeyValuePair<TKey, TValue>>.GetEnumerator() {
            return new EnumeratorAdapter(this.GetEnumerator());
        }

        bool ICollection<KeyValuePair<TKey, TValue>>.IsReadOnly => false;

        IEnumerable<TKey> IReadOnlyDictionary<TKey, TValue>.Keys => this.Keys;

        bool IDictionary<TKey, TValue>.TryGetValue(TKey key, out TValue value) => ((IReadOnlyDictionary<TKey, TValue>)this).TryGetValue(key, out value);

        /// <summary>
        /// When the key is missing, lazy is null and value gets default; a found entry is evaluated
        /// before returning.
        /// </summary>
        bool IReadOnlyDictionary<TKey, TValue>.TryGetValue(TKey key, out TValue value) {
            bool retVal = base.TryGetValue(key, out Lazy<TValue>? lazy);

            value = lazy is null ? default! : lazy.Value;

            return retVal;
        }

        /// <summary>
        /// The read-only view evaluates each value as it is enumerated, while the IDictionary view
        /// evaluates all of them at once into an array snapshot.
        /// </summary>
        IEnumerable<TValue> IReadOnlyDictionary<TKey, TValue>.Values => Values.Select(lazyValue => lazyValue.Value);
        ICollection<TValue> IDictionary<TKey, TValue>.Values => Values.Select(lazyValue => lazyValue.Value).ToArray();

        /// <summary>
        /// The getter throws like the base indexer for a missing key, and otherwise evaluates the
        /// stored Lazy; the setter stores a pre-initialized Lazy, replacing any entry.
        /// </summary>
        public new TValue this[TKey key] {
            get => base[key].Value;
            set => base[key] = new(value!);
        }

        private sealed class EnumeratorAdapter : IEnumerator<KeyValuePair<TKey, TValue>> {
            private readonly IEnumerator<KeyValuePair<TKey, Lazy<TValue>>> _nativeEnumerator;

            public EnumeratorAdapter(IEnumerator<KeyValuePair<TKey, Lazy<TValue>>> nativeEnumerator) {
                _nativeEnumerator = nativeEnumerator;
            }

            /// <summary>
            /// Evaluates the current entry's Lazy on every access, so a pending factory runs the
            /// first time enumeration reaches that entry.
            /// </summary>
            public KeyValuePair<TKey, TValue> Current => new(_nativeEnumerator.Current.Key, _nativeEnumerator.Current.Value.Value);

            public bool MoveNext() => _nativeEnumerator.MoveNext();

            public void Reset() => _nativeEnumerator.Reset();

            object IEnumerator.Current => Current;

            public void Dispose() => _nativeEnumerator.Dispose();
            
        }
    }
}
