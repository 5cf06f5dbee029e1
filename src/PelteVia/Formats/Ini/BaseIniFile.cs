/*
 * Provides the shared front for INI file access. Members such as Read, WriteAsync, Delete and
 * ListKeys build an IniValueKey, call the matching abstract or virtual On* hook that a derived
 * class implements, and turn any failure other than an IniFileException into one carrying Path,
 * section and key. Write and delete hooks report through their bool result whether something
 * changed, and only then does DoAutoFlush either call Flush at once or set the shared
 * NeedsFlushing flag for a later Flush. Values are decoded on read, and encoded on write with the
 * file's Options unless an IniValue carries its own.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using PelteVia.IO;
using PelteVia.Threading;
using PelteVia.Threading.Internals;

namespace PelteVia.Formats.Ini;

/// <summary>
/// <para>Rappresenta la base per un file INI generico.</para>
/// <para>Il file INI più comune è <see cref="OSIniFile"/>, che inquadra
/// un'API del sistema operativo per l'elaborazione del formato. Tuttavia
/// questa classe è stata progettata in modo che ogni membro possa in realtà
/// essere universale, e quindi supporti anche i file INI senza sezioni o
/// addirittura con sezioni espresse su più righe in formato verticale (opzione
/// del sistema operativo vecchio).</para>
/// </summary>
[DebuggerDisplay("{GetType().Name} {Path}")]
public abstract class BaseIniFile
{
    /// <summary>
    /// Backing store for AutoFlush; it is read and written only through that property's plain
    /// accessors, unlike the pending-changes flag below.
    /// </summary>
    private bool _autoFlush;
    /// <summary>
    /// Pending-changes flag kept as an int (0 or 1) so that Interlocked can read and swap it
    /// atomically; nonzero means a hook reported a change that no Flush has cleared yet.
    /// </summary>
    private int _needsFlushingFlag;

    /// <summary>
    /// Ottiene il percorso del file INI.
    /// </summary>
    public PathString Path { get; }

    /// <summary>
    /// Used to decode raw text in Read and ReadAsync, and as the fallback encoding options when a
    /// written IniValue has null Options; init-only, so it is fixed once the object is built.
    /// </summary>
    public IniFileOptions Options { get; init; } = IniFileOptions.Default;

    /// <summary>
    /// <para>Inizializza l'istanza.</para>
    /// </summary>
    /// <param name="path">Percorso del file specificato dall'utente.</param>
    protected BaseIniFile(PathString path)
    {
        Path = path;
    }

    /// <summary>
    /// Indica se il file verrà salvato automaticamente dopo una scrittura.
    /// </summary>
    public virtual bool AutoFlush
    {
        get => _autoFlush;
        set
        {
            // Turning auto-flush on first tries to persist changes made while it was off, so no
            // pending write is left waiting for a later operation; setting false, or true with
            // nothing pending, skips the flush.
            if (value && NeedsFlushing)
            {
                // A failure of this catch-up flush is swallowed so the property assignment does
                // not throw, and AutoFlush is still switched on below.
                try
                {
                    Flush();
                }
                catch
                {
                }
            }

            _autoFlush = value;
        }
    }

    /// <summary>
    /// Ottiene una collezione di sezioni.
    /// </summary>
    public IniFileSectionCollection Sections => new(this);

    /// <summary>
    /// Indica se è necessario un flush.
    /// </summary>
    protected bool NeedsFlushing
    {
        // CompareExchange with equal comparand and new value never changes the field, so it serves
        // as an atomic read of the current flag.
        get => Interlocked.CompareExchange(ref _needsFlushingFlag, 0, 0) != 0;
        // Stores 1 or 0 atomically, so a flag set on one thread is seen by a Flush running on
        // another.
        set => Interlocked.Exchange(ref _needsFlushingFlag, value ? 1 : 0);
    }

    #region Implementazione

    /// <summary>
    /// Hooks a derived class supplies. The mutating ones return true when the underlying data
    /// actually changed, which is the only case that triggers an auto-flush or marks the file as
    /// needing one; exceptions they throw are wrapped by the callers below.
    /// </summary>
    protected abstract IEnumerable<string> OnListKeys(string sectionName);
    protected abstract IEnumerable<string> OnListSectionNames();
    protected abstract ReadOnlySpan<char> OnRead(in IniValueKey iniKey);
    protected abstract bool OnWrite(in IniValueKey iniKey, ReadOnlySpan<char> rawValue);
    protected abstract bool OnDelete(in IniValueKey iniKey);
    protected abstract bool OnDeleteSection(string sectionName);

    /// <summary>
    /// Default async hooks yield first, so the caller always receives an incomplete task, then run
    /// the synchronous hook on the continuation; the span from OnRead is copied to a string because
    /// an async method cannot return a span.
    /// </summary>
    protected virtual async LibValueTask<string> OnReadAsync(IniValueKey iniKey, CancellationToken cancellationToken)
    {
        await Task.Yield();
        return OnRead(iniKey).ToString();
    }

    /// <summary>
    /// Same yield-then-delegate pattern; the memory is turned back into a span for OnWrite.
    /// </summary>
    protected virtual async LibValueTask<bool> OnWriteAsync(IniValueKey iniKey, ReadOnlyMemory<char> rawValue,
        CancellationToken cancellationToken)
    {
        await Task.Yield();
        return OnWrite(iniKey, rawValue.Span);
    }

    protected virtual async LibValueTask<bool> OnDeleteAsync(IniValueKey iniKey, CancellationToken cancellationToken)
    {
        await Task.Yield();
        return OnDelete(iniKey);
    }

    protected virtual async LibValueTask<bool> OnDeleteSectionAsync(string sectionName, CancellationToken cancellationToken)
    {
        await Task.Yield();
        return OnDeleteSection(sectionName);
    }

    /// <summary>
    /// Default async listing calls the synchronous hook immediately and only adapts its sequence;
    /// nothing here awaits or yields.
    /// </summary>
    protected virtual IAsyncEnumerable<string> OnListKeysAsync(string sectionName, CancellationToken cancellationToken)
    {
        return OnListKeys(sectionName).ToAsyncEnumerable();
    }

    protected virtual IAsyncEnumerable<string> OnListSectionNamesAsync(CancellationToken cancellationToken)
    {
        return OnListSectionNames().ToAsyncEnumerable();
    }

    /// <summary>
    /// Does nothing in the base class; ReloadAsync calls it after yielding.
    /// </summary>
    public virtual void Reload()
    {
    }

    public virtual async ValueTask ReloadAsync(CancellationToken cancellationToken = default)
    {
        await Task.Yield();
        Reload();
    }

    /// <summary>
    /// The base class has no storage to write, so Flush only clears the pending-changes flag that
    /// DoAutoFlush sets.
    /// </summary>
    public virtual void Flush()
    {
        NeedsFlushing = false;
    }

    public virtual async ValueTask FlushAsync(CancellationToken cancellationToken = default)
    {
        await Task.Yield();
        Flush();
    }

    /// <summary>
    /// Reads the raw text through OnRead, decodes it with the file's Options and wraps the result
    /// in an IniValue that keeps those same options.
    /// </summary>
    public IniValue Read(in IniValueKey iniKey)
    {
        try
        {
            var rawValue = OnRead(iniKey);
            var decodedValue = IniValue.DecodeString(rawValue, Options);
            return new IniValue(decodedValue, Options);
        }
        catch (Exception ex) when (ex is not IniFileException)
        {
            // Any failure other than an IniFileException, including one from decoding, is rethrown
            // as an IniFileException tagged with this file's path, section and key, with the
            // original as inner exception; IniFileExceptions pass through so they are never
            // wrapped twice.
            throw new IniFileException("Lettura non riuscita: " + ex.Message, ex)
            {
                Path = Path,
                SectionName = iniKey.Section,
                KeyName = iniKey.EntryKey
            };
        }
    }

    /// <summary>
    /// Legge un valore INI in modo asincrono.
    /// </summary>
    /// <param name="iniKey">La chiave per la quale leggere il valore.</param>
    /// <param name="cancellationToken">Il <see cref="CancellationToken"/> da utilizzare nell'operazione.</param>
    /// <returns>Il <see cref="ValueTask{TResult}"/> che attende l'operazione.</returns>
    public async ValueTask<IniValue> ReadAsync(IniValueKey iniKey, CancellationToken cancellationToken = default)
    {
        try
        {
            // The async hook yields a string, which is viewed as a span for the same decoding step
            // as Read.
            var rawValue = await OnReadAsync(iniKey, cancellationToken);
            var decodedValue = IniValue.DecodeString(rawValue.AsSpan(), Options);
            return new IniValue(decodedValue, Options);
        }
        catch (Exception ex) when (ex is not IniFileException)
        {
            throw new IniFileException("Lettura non riuscita: " + ex.Message, ex)
            {
                Path = Path,
                SectionName = iniKey.Section,
                KeyName = iniKey.EntryKey
            };
        }
    }

    public async LibValueTask WriteAsync(IniValueKey iniKey, IniValue value,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // A value's own Options take precedence: a value built with its own Options is encoded
            // with those, while one whose Options is null falls back to this file's Options.
            var rawValue = value.ToString(value.Options ?? Options);
            // Only a true result, meaning the data changed, leads to an auto-flush or marks the
            // file as needing one.
            if (await OnWriteAsync(iniKey, rawValue.AsMemory(), cancellationToken).ConfigureAwait(false))
                await DoAutoFlushAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not IniFileException)
        {
            throw new IniFileException("Scrittura non riuscita: " + ex.Message, ex)
            {
                Path = Path,
                SectionName = iniKey.Section,
                KeyName = iniKey.EntryKey
            };
        }
    }

    #endregion

    #region Accesso interno

    /// <summary>
    /// Removes one entry; a false result from OnDelete leaves both the data and the flush state
    /// untouched.
    /// </summary>
    internal void Delete(string sectionName, string entryKey)
    {
        var iniKey = new IniValueKey(sectionName, entryKey);
        try
        {
            if (OnDelete(iniKey))
                DoAutoFlush();
        }
        catch (Exception ex) when (ex is not IniFileException)
        {
            throw new IniFileException("Rimozione non riuscita: " + ex.Message, ex)
            {
                Path = Path,
                SectionName = iniKey.Section,
                KeyName = iniKey.EntryKey
            };
        }
    }

    internal async LibValueTask DeleteAsync(string sectionName, string entryKey, CancellationToken cancellationToken)
    {
        var iniKey = new IniValueKey(sectionName, entryKey);
        try
        {
            if (await OnDeleteAsync(iniKey, cancellationToken).ConfigureAwait(false))
                await DoAutoFlushAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not IniFileException)
        {
            throw new IniFileException("Rimozione non riuscita: " + ex.Message, ex)
            {
                Path = Path,
                SectionName = iniKey.Section,
                KeyName = iniKey.EntryKey
            };
        }
    }

    /// <summary>
    /// Removes a whole section; the wrapped exception carries no key name because none applies.
    /// </summary>
    internal void DeleteSection(string sectionName)
    {
        try
        {
            if (OnDeleteSection(sectionName))
                DoAutoFlush();
        }
        catch (Exception ex) when (ex is not IniFileException)
        {
            throw new IniFileException("Rimozione della sezione non riuscita: " + ex.Message, ex)
            {
                Path = Path,
                SectionName = sectionName
            };
        }
    }

    internal async LibValueTask DeleteSectionAsync(string sectionName, CancellationToken cancellationToken)
    {
        try
        {
            if (await OnDeleteSectionAsync(sectionName, cancellationToken).ConfigureAwait(false))
                await DoAutoFlushAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not IniFileException)
        {
            throw new IniFileException("Rimozione della sezione non riuscita: " + ex.Message, ex)
            {
                Path = Path,
                SectionName = sectionName
            };
        }
    }

    /// <summary>
    /// Only exceptions thrown while OnListKeys itself is called are translated here; if the hook
    /// returns a lazily evaluated sequence, exceptions raised during later enumeration reach the
    /// caller unchanged.
    /// </summary>
    internal IEnumerable<string> ListKeys(string sectionName)
    {
        try
        {
            return OnListKeys(sectionName);
        }
        catch (Exception ex) when (ex is not IniFileException)
        {
            throw new IniFileException("Enumerazione non riuscita: " + ex.Message, ex)
            {
                Path = Path,
                SectionName = sectionName
            };
        }
    }

    internal AsyncEnumerable<string> ListKeysAsync(string sectionName, CancellationToken cancellationToken)
    {
        // Translator handed to the wrappers. For an IniFileException it returns normally, so the
        // caller's bare throw rethrows the original; for anything else it throws the wrapped
        // exception itself, so the caller's throw is not reached.
        void OnException(Exception ex)
        {
            if (ex is IniFileException)
                return;

            throw new IniFileException("Enumerazione non riuscita: " + ex.Message, ex)
            {
                Path = Path,
                SectionName = sectionName
            };
        }

        try
        {
            // Creating the wrapper does not start enumeration; errors from obtaining the
            // enumerator, MoveNextAsync or DisposeAsync are translated later by the nested structs
            // through OnException.
            return new AsyncEnumerable<string>(OnListKeysAsync(sectionName, cancellationToken), OnException);
        }
        catch (Exception ex)
        {
            OnException(ex);
            throw;
        }
    }

    internal IEnumerable<string> ListSectionNames()
    {
        try
        {
            return OnListSectionNames();
        }
        catch (Exception ex) when (ex is not IniFileException)
        {
            throw new IniFileException("Enumerazione delle sezioni non riuscita: " + ex.Message, ex)
            {
                Path = Path
            };
        }
    }

    /// <summary>
    /// Same scheme as ListKeysAsync, without a section name in the wrapped exception.
    /// </summary>
    internal AsyncEnumerable<string> ListSectionNamesAsync(CancellationToken cancellationToken)
    {
        void OnException(Exception ex)
        {
            if (ex is IniFileException)
                return;

            throw new IniFileException("Enumerazione delle sezioni non riuscita: " + ex.Message, ex)
            {
                Path = Path
            };
        }

        try
        {
            return new AsyncEnumerable<string>(OnListSectionNamesAsync(cancellationToken), OnException);
        }
        catch (Exception ex)
        {
            OnException(ex);
            throw;
        }
    }

    /// <summary>
    /// Shared synchronous write path: it encodes with the value's Options or, if those are null,
    /// the file's, then flushes or marks pending only when OnWrite reports a change.
    /// </summary>
    internal void Write(in IniValueKey iniKey, in IniValue iniValue)
    {
        try
        {
            var iniValueString = iniValue.ToString(iniValue.Options ?? Options);
            if (OnWrite(iniKey, iniValueString.AsSpan()))
                DoAutoFlush();
        }
        catch (Exception ex) when (ex is not IniFileException)
        {
            throw new IniFileException("Scrittura non riuscita: " + ex.Message, ex)
            {
                Path = Path,
                SectionName = iniKey.Section,
                KeyName = iniKey.EntryKey
            };
        }
    }

    /// <summary>
    /// Convenience overload that only builds the key and forwards, which is why it is marked for
    /// inlining.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal void Write(string sectionName, string entryKey, in IniValue iniValue)
    {
        var iniKey = new IniValueKey(sectionName, entryKey);
        Write(in iniKey, in iniValue);
    }

    /// <summary>
    /// Runs after each successful change: with auto-flush on, the change is flushed at once;
    /// otherwise the flag records that a later Flush, or switching AutoFlush on, must persist it.
    /// </summary>
    private void DoAutoFlush()
    {
        if (AutoFlush)
            Flush();
        else
            NeedsFlushing = true;
    }

    /// <summary>
    /// With auto-flush off it sets the flag and returns the default value without awaiting
    /// anything.
    /// </summary>
    private LibValueTask DoAutoFlushAsync(CancellationToken cancellationToken)
    {
        if (AutoFlush)
            return (LibValueTask)FlushAsync(cancellationToken);

        NeedsFlushing = true;
        return default;
    }
    #endregion

    #region AsyncEnumerable

    /// <summary>
    /// Struct wrapper over an async sequence that routes every exception through a callback before
    /// rethrowing, giving async enumeration the same IniFileException translation as the
    /// synchronous listing methods.
    /// </summary>
    public readonly struct AsyncEnumerable<T> : IAsyncEnumerable<T>
    {
        private readonly IAsyncEnumerable<T> _source;
        private readonly Action<Exception> _onException;

        internal AsyncEnumerable(IAsyncEnumerable<T> source, Action<Exception> onException)
        {
            _source = source;
            _onException = onException;
        }

        /// <summary>
        /// Returns the concrete struct enumerator, so await foreach over this type binds to it
        /// directly; the explicit interface implementation below boxes it for callers using
        /// IAsyncEnumerable.
        /// </summary>
        public AsyncEnumerator<T> GetAsyncEnumerator(CancellationToken cancellationToken = default)
        {
            try
            {
                return new AsyncEnumerator<T>(_source.GetAsyncEnumerator(cancellationToken), _onException);
            }
            catch (Exception ex)
            {
                // The callback either throws a replacement exception or returns, in which case the
                // bare throw rethrows the original with its stack trace intact.
                _onException(ex);
                throw;
            }
        }

        IAsyncEnumerator<T> IAsyncEnumerable<T>.GetAsyncEnumerator(CancellationToken cancellationToken) =>
            GetAsyncEnumerator(cancellationToken);
    }

    /// <summary>
    /// Current is passed through without a guard, while moving and disposing go through the
    /// callback.
    /// </summary>
    public readonly struct AsyncEnumerator<T> : IAsyncEnumerator<T>
    {
        private readonly IAsyncEnumerator<T> _source;
        private readonly Action<Exception> _onException;

        internal AsyncEnumerator(IAsyncEnumerator<T> source, Action<Exception> onException)
        {
            _source = source;
            _onException = onException;
        }

        public T Current => _source.Current;

        public async ValueTask<bool> MoveNextAsync()
        {
            try
            {
                // An exception from the underlying source, for example one raised lazily by a
                // hook's iterator, is translated here on the step where it occurs.
                return await _source.MoveNextAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _onException(ex);
                throw;
            }
        }

        public async ValueTask DisposeAsync()
        {
            try
            {
                await _source.DisposeAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Disposal failures are translated too, so an error while releasing the source
                // surfaces as an IniFileException when it is not one already.
                _onException(ex);
                throw;
            }
        }
    }
    #endregion
}
