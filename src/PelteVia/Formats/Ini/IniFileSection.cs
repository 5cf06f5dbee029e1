using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace PelteVia.Formats.Ini
{
    /// <summary>
    /// Metodi utilizzabili per leggere e scrivere un insieme di valori associati alla sezione di un file INI.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static class IniFileSectionExtensions
    {
        /// <summary>
        /// Scrive o modifica un elemento in una sezione.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static IniFileSection Write(this in IniFileSection section, string key, in IniValue value)
        {
            // section is passed by in, so its Parent is read from the caller's copy. A default
            // section throws InvalidOperationException here.
            section.Parent.Write(section.Name, key, in value);
            return section;
        }

        /// <inheritdoc cref="WriteAsync(BaseIniFile, string, string, in IniValue, System.Threading.CancellationToken)" />
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static System.Threading.Tasks.ValueTask WriteAsync(this in IniFileSection section, string key, in IniValue value, System.Threading.CancellationToken cancellationToken = default)
            => section.Parent.WriteAsync(section.Name, key, value, cancellationToken);
    }

    /// <summary>
    /// Rappresenta la configurazione di un file INI.
    /// </summary>
    public record IniFileOptions
    {
        /// <summary>
        /// Default is a shared instance of a mutable record, so setting a property on it changes
        /// the behaviour of every user of this instance.
        /// </summary>
        internal static readonly IniFileOptions Default = new(IniFileOptionsDefaults.Default);
        /// <summary>
        /// Istanzia una nuova configurazione dello stile di un file INI.
        /// </summary>
        /// <param name="defaults">Verifica quale preset utilizzare come impostazioni di default.</param>
        public IniFileOptions(IniFileOptionsDefaults defaults = IniFileOptionsDefaults.Default)
        {
            // Default keeps the property initialisers as they are. Pascal replaces only four of
            // them and leaves the rest at their defaults. Any other value, including an undefined
            // cast, throws.
            switch (defaults)
            {
                case IniFileOptionsDefaults.Default:
                    break;
                case IniFileOptionsDefaults.Pascal:
                    BinaryDataFormat = BlobRepresentation.UppercaseHexadecimal;
                    DateTimeFormat = IniDateTimeRepresentation.PascalDateTimeString;
                    // Pascal formats and parses with the installed UI culture, so the same file
                    // can read differently on machines with different cultures.
                    FormatProvider = CultureInfo.InstalledUICulture;
                    StringEscaping = IniStringEscapingMode.Unescaped;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(defaults));
            }
        }

        /// <summary>
        /// Restituisce o imposta la lunghezza massima, in <b>bytes</b>, di un valore della sezione.
        /// </summary>
        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        public int MaximumValueLength { get; set; } = 2048;
        /// <summary>
        /// Restituisce o imposta la modalità <i>escaping</i> delle stringhe delle sezioni.
        /// </summary>
        public IniStringEscapingMode StringEscaping { get; set; } = IniStringEscapingMode.Auto;
        /// <summary>
        /// Restituisce o imposta il provider di formattazione utilizzato per leggere e scrivere i valori.
        /// </summary>
        public IFormatProvider FormatProvider { get; set; } = CultureInfo.InvariantCulture;
        /// <summary>
        /// Restituisce o imposta le proprietà di lettura dei valori numerici.
        /// </summary>
        public NumberStyles NumberStyles { get; set; } = NumberStyles.Any;
        /// <summary>
        /// Restituisce o imposta le proprietà di lettura dei valori associabili a <see cref="DateTime"/> e <see cref="DateTimeOffset"/>.
        /// </summary>
        public DateTimeStyles DateTimeOptions { get; set; } = DateTimeStyles.AssumeUniversal;
        /// <summary>
        /// Restituisce o imposta il formato predefinito dei valori per i dati di tipo booleano.
        /// </summary>
        public IniBoolRepresentation BooleanFormat { get; set; } = IniBoolRepresentation.Numeric;
        /// <summary>
        /// Restituisce o imposta il formato predefinito dei valori per i dati binari.
        /// </summary>
        public BlobRepresentation BinaryDataFormat { get; set; } = BlobRepresentation.LowercaseHexadecimal;
        /// <summary>
        /// Restituisce o imposta il formato predefinito dei valori per i dati associabili a <see cref="DateTime"/> e <see cref="DateTimeOffset"/>.
        /// </summary>
        public IniDateTimeRepresentation DateTimeFormat { get; set; } = IniDateTimeRepresentation.UnixSeconds;
    }

    [System.Diagnostics.DebuggerDisplay("[{" + nameof(Name) + "}]")]
    public readonly struct IniFileSection : IAsyncEnumerable<string>, IEnumerable<string>
    {
        /// <summary>
        /// The field may hold null even though its type is not nullable: a default instance, or the
        /// indexer of a default collection, passes null in. Members that read go through _parent?,
        /// members that write go through Parent.
        /// </summary>
        private readonly BaseIniFile _parent;
        /// <summary>
        /// Nome della sezione
        /// </summary>
        public string Name { get; }
        /// <summary>
        /// Costruisce una nuova istanza di <see cref="IniFileSection"/>.
        /// </summary>
        public IniFileSection(BaseIniFile parent, string name)
        {
            // The name is stored without checks; null or empty names reach the parent as they are.
            _parent = parent;
            Name = name;
        }
        /// <inheritdoc cref="BaseIniFile" />
        public BaseIniFile Parent => _parent ?? throw new InvalidOperationException("Istanza IniFileSection non inizializzata.");
        /// <summary>
        /// Enumera tutte le chiavi della sezione.
        /// </summary>
        public IEnumerable<string> GetKeys() => _parent?.ListKeys(Name) ?? [];
        /// <inheritdoc cref="GetKeys" />
        public BaseIniFile.AsyncEnumerable<string> GetKeysAsync(System.Threading.CancellationToken cancellationToken = default) => _parent?.ListKeysAsync(Name, cancellationToken) ?? default;
        /// <inheritdoc cref="BaseIniFile.Read(string, string)" />
        public IniValue this[string key]
        {
            // On a default instance with no parent the getter returns a default IniValue instead
            // of throwing, while the setter goes through Parent and throws
            // InvalidOperationException.
            get => _parent?.Read(Name, key) ?? default;
            set => Parent.Write(Name, key, in value);
        }
        /// <inheritdoc cref="BaseIniFile.ReadAsync(string, string, System.Threading.CancellationToken)" />
        public System.Threading.Tasks.ValueTask<IniValue> ReadAsync(string key, System.Threading.CancellationToken cancellationToken = default)
            => _parent?.ReadAsync(Name, key, cancellationToken) ?? default;
        /// <inheritdoc cref="BaseIniFile.WriteAsync(string, string, string?, double?, System.Threading.CancellationToken)" />
        public System.Threading.Tasks.ValueTask WriteAsync(string key, in IniValue value, System.Threading.CancellationToken cancellationToken = default)
            => Parent.WriteAsync(Name, key, value, cancellationToken);
        /// <summary>
        /// Rimuove un elemento dalla sezione.
        /// </summary>
        public void Delete(string key) => Parent.Delete(Name, key);
        /// <inheritdoc cref="BaseIniFile.DeleteAsync(string, string, System.Threading.CancellationToken)" />
        public System.Threading.Tasks.ValueTask DeleteAsync(string key, System.Threading.CancellationToken cancellationToken = default) => Parent.DeleteAsync(Name, key, cancellationToken);
        /// <summary>
        /// Ritorna il <see cref="Enumerator"/> di questa sezione.
        /// </summary>
        public Enumerator GetEnumerator() => new(this);
        /// <summary>
        /// <inheritdoc cref="GetEnumerator" /> come <see cref="string"/>.
        /// </summary>
        IEnumerator<string> IEnumerable<string>.GetEnumerator() => GetKeys().GetEnumerator();
        /// <inheritdoc cref="GetEnumerator" />
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        /// <inheritdoc cref="GetAsyncEnumerator(System.Threading.CancellationToken)" cref="string" />
        public AsyncEnumerator GetAsyncEnumerator(System.Threading.CancellationToken cancellationToken = default) => new(this, cancellationToken);
        /// <summary>
        /// Enumerating through the interface still runs MoveNextAsync, so each key costs a value
        /// read even when only the key is used.
        /// </summary>
        IAsyncEnumerator<string> IAsyncEnumerable<string>.GetAsyncEnumerator(System.Threading.CancellationToken cancellationToken) => GetAsyncEnumerator(cancellationToken);
        /// <inheritdoc />
        public override string ToString()
        {
            // The rented writer is disposed at the end of the method, so the text is copied out
            // with ToString before the using scope ends.
            using var writer = Reusability.Specialized.ReusableStringWriter.Rent(null, null);
            writer.Write('[');
            writer.Write(Name);
            writer.WriteLine(']');
            // Each line is written as key=value, with the value read through AsString, so the
            // output reflects the parent's contents at call time.
            using var enumerator = GetEnumerator();
            while (enumerator.MoveNext())
            {
                var (key, value) = enumerator.Current;
                writer.Write(key);
                writer.Write('=');
                writer.WriteLine(value.AsString);
            }
            return writer.ToString();
        }

        /// <summary>
        /// Fornisce un meccanismo per enumerare le chiavi di una {IniFileSection sezione} di un file INI.
        /// </summary>
        public readonly struct Enumerator : System.Collections.IEnumerator, IDisposable
        {
            private readonly IniFileSection _section;
            private readonly IEnumerator<string> _sourceEnumerator;
            /// <summary>
            /// Inizializza una nuova istanza di <see cref="Enumerator" />
            /// </summary>
            public Enumerator(IniFileSection section)
            {
                _section = section;
                // The key source is created when the enumerator is built, so it reflects the keys
                // from that moment. Reset is delegated to it, and source iterators generated by
                // the compiler throw on Reset.
                _sourceEnumerator = section.GetKeys().GetEnumerator();
            }
            /// <summary>
            /// Sposta l'enumeratore alla chiave successiva della sezione.
            /// </summary>
            public bool MoveNext() => _sourceEnumerator.MoveNext();
            /// <summary>
            /// Reimposta l'enumeratore al primo elemento della sezione.
            /// </summary>
            public void Reset() => _sourceEnumerator.Reset();
            /// <summary>
            /// Ottiene la coppia chiave-valore nella posizione corrente dell'enumeratore.
            /// </summary>
            public IniSectionValuePair Current
            {
                get
                {
                    var key = _sourceEnumerator.Current;
                    // Each access to Current reads the value from the parent again through the
                    // indexer. Reading Current twice costs two reads, and a concurrent write can
                    // make the two results differ.
                    return key is null ? default : new(key, _section[key]);
                }
            }
            /// <inheritdoc cref="Current" cref="object" />
            object System.Collections.IEnumerator.Current => Current.Value.RawValue;
            /// <inheritdoc cref="IEnumerator{T}.Dispose"/>
            public void Dispose() => _sourceEnumerator.Dispose();
        }

        /// <inheritdoc cref="Enumerator" cref="IAsyncEnumerator{T}" />
        public readonly struct AsyncEnumerator : IAsyncEnumerator<string>
        {
            private static readonly Reusability.Specialized.ReusableHeapPool<IniValue> IniValueHeapPool = new(null);
            private readonly IniFileSection _section;
            private readonly System.Threading.CancellationToken _cancellationToken;
            private readonly BaseIniFile.AsyncEnumerator<string> _sourceEnumerator;
            private readonly Heap<IniValue> _currentValue;
            /// <inheritdoc cref="Enumerator(IniFileSection)" />
            public AsyncEnumerator(IniFileSection section, System.Threading.CancellationToken cancellationToken)
            {
                // One pooled slot is rented per enumerator and handed back in DisposeAsync. An
                // enumerator that is never disposed keeps it out of the pool, and disposing a copy
                // of the struct returns the same slot twice.
                _currentValue = IniValueHeapPool.Acquire();
                _section = section;
                _cancellationToken = cancellationToken;
                _sourceEnumerator = section.GetKeysAsync(cancellationToken).GetAsyncEnumerator(cancellationToken);
            }
            /// <inheritdoc cref="Enumerator.Current" cref="IniValue" />
            public IniSectionValuePair Current
            {
                get
                {
                    var key = _sourceEnumerator.Current;
                    return key is null ? default : new(key, _currentValue.Value);
                }
            }
            /// <summary>
            /// The interface Current yields the key alone, matching IAsyncEnumerable&lt;string&gt;;
            /// the public Current adds the value read by MoveNextAsync.
            /// </summary>
            string IAsyncEnumerator<string>.Current => _sourceEnumerator.Current;
            /// <inheritdoc cref="Enumerator.MoveNext" />
            public async System.Threading.Tasks.ValueTask<bool> MoveNextAsync()
            {
                // A null key is treated as the end of the section, so enumeration stops even if
                // the source could continue; Current relies on this and yields default for a null
                // key.
                if (!await _sourceEnumerator.MoveNextAsync().ConfigureAwait(false) || _sourceEnumerator.Current is null)
                {
                    return false;
                }
                // The pooled Heap<IniValue> is copied to a local before assignment because this
                // struct is readonly. Every pair returned by Current shares this one slot, so a
                // value read earlier is overwritten by the next MoveNextAsync.
                var _ = _currentValue;
                _.Value = await _section.ReadAsync(_sourceEnumerator.Current, _cancellationToken).ConfigureAwait(false);
                return true;
            }
            /// <inheritdoc cref="IniFileEnumerator{T}.DisposeAsync" />
            public System.Threading.Tasks.ValueTask DisposeAsync()
            {
                // The slot goes back to the pool before the key source is disposed, so Current
                // must not be read after DisposeAsync has been called.
                IniValueHeapPool.Return(_currentValue);
                return _sourceEnumerator.DisposeAsync();
            }
        }
    }

    [System.Diagnostics.DebuggerDisplay($"{{{nameof(GetNames)}()}}")]
    public readonly struct IniFileSectionCollection : IEnumerable<IniFileSection>, IEnumerable<string>, IAsyncEnumerable<IniFileSection>, IAsyncEnumerable<string>
    {
        private readonly BaseIniFile? _parent;
        /// <summary>
        /// Costruisce una nuova istanza di <see cref="IniFileSectionCollection"/>.
        /// </summary>
        public IniFileSectionCollection(BaseIniFile parent) => _parent = parent;
        /// <inheritdoc cref="BaseIniFile" />
        public BaseIniFile Parent => _parent ?? throw new InvalidOperationException("Istanza IniFileSection non inizializzata.");
        /// <summary>
        /// Enumera tutti i nomi delle sezioni di un file INI.
        /// </summary>
        public IEnumerable<string> GetNames() => _parent?.ListSectionNames() ?? [];
        /// <summary>
        /// Asynchronously enumerates the names of the <see cref="IniFileSection" />s of this instance of <see cref="IniFileSectionCollection" />.
        /// </summary>
        public IAsyncEnumerable<string> GetNamesAsync(System.Threading.CancellationToken cancellationToken = default) => _parent?.ListSectionNamesAsync(cancellationToken) ?? AsyncEnumerable.Empty<string>();
        /// <summary>
        /// Restituisce la sezione con il nome indicato.
        /// </summary>
        public IniFileSection this[string sectionName] => new(_parent, sectionName);
        /// <summary>
        /// Rimuove una sezione del file INI.
        /// </summary>
        public void Delete(string sectionName) => Parent.DeleteSection(sectionName);
        /// <inheritdoc cref="BaseIniFile.DeleteSectionAsync(string, System.Threading.CancellationToken)" />
        public System.Threading.Tasks.ValueTask DeleteAsync(string sectionName, System.Threading.CancellationToken cancellationToken = default) => Parent.DeleteSectionAsync(sectionName, cancellationToken);
        /// <summary>
        /// Returns an <see cref="IEnumerator{IniFileSection}"/> of this collection.
        /// </summary>
        public IEnumerator<IniFileSection> GetEnumerator()
        {
            // The parent is copied to a local because the lambda cannot capture this in a struct.
            var parent = _parent;
            return GetNames().Select(sectionName => new IniFileSection(parent, sectionName)).GetEnumerator();
        }
        /// <summary>
        /// This enumerates names only; the public GetEnumerator wraps each name in an
        /// IniFileSection.
        /// </summary>
        IEnumerator<string> IEnumerable<string>.GetEnumerator() => GetNames().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        /// <summary>
        /// Returns an <see cref="IAsyncEnumerator{T}"/> of this collection with element of <see cref="IniFileSection"/>.
        /// </summary>
        public IAsyncEnumerator<IniFileSection> GetAsyncEnumerator(System.Threading.CancellationToken cancellationToken = default)
        {
            // The parent is copied to a local because the lambda cannot capture this in a struct.
            var parent = _parent;
            return GetNamesAsync(cancellationToken).Select(sectionName => new IniFileSection(parent, sectionName)).GetAsyncEnumerator(cancellationToken);
        }
        IAsyncEnumerator<string> IAsyncEnumerable<string>.GetAsyncEnumerator(System.Threading.CancellationToken cancellationToken) => GetNamesAsync(cancellationToken).GetAsyncEnumerator(cancellationToken);
    }

    /// <summary>
    /// Rappresenta una chiave e il rrelativo valore ricavati da una sezione di un file INI.
    /// </summary>
    /// <param name="key">Nome del campo</param>
    /// <param name="value">Valore</param>
    [System.Diagnostics.DebuggerDisplay($"{{{nameof(ToString)}()}}")]
    public readonly ref struct IniSectionValuePair(string key, IniValue value)
    {
        /// <inheritdoc cref="IniFileKeyValueEntry.Key" />
        public readonly string Key = key;
        /// <inheritdoc cref="IniFileKeyValueEntry.Value" />
        public readonly IniValue Value = value;
        /// <summary>
        /// Deconstruct lets callers write var (key, value) = pair, as ToString does in the section.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void Deconstruct(out string key, out IniValue value)
        {
            key = Key;
            value = Value;
        }
        /// <inheritdoc cref="Key" />
        /// <inheritdoc cref="Value" />
        public override string ToString() => $"{Key} = {Value}";
    }
}
