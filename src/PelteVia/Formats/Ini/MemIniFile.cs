using System.Buffers;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

using PelteVia.IO;
using PelteVia.Threading;

namespace PelteVia.Formats.Ini;

/// <summary>
/// Represents an *.ini file contained in memory.
/// </summary>
public class MemIniFile : BaseIniFile, ICloneable
{
    private protected static readonly Boolean IsWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
    private static readonly Encoding Utf8WithoutBom = new UTF8Encoding(false);

    private ConcurrentDictionary<IniValueKey, String>? _entries;


    /// <inheritdoc/>
    public MemIniFile(MemIniFile copyFrom)
        : this(copyFrom.Path)
    {
        // Reading copyFrom.Entries may load the source file first. The copy is a new dictionary,
        // so later changes to either instance do not affect the other.
        _entries = new(copyFrom.Entries);
        NeedsFlushing = copyFrom.NeedsFlushing;
        Options = copyFrom.Options;
        AutoFlush = copyFrom.AutoFlush;
    }

    /// <summary>
    /// Specifies whether or not the read/write operation on the file
    /// and the memory cache should be subject to cross process synchronization;
    /// true by default.
    /// </summary>
    public Boolean UseCrossProcessSynchronization { get; set; } = true;

    /// <summary>
    /// Initializes a new instance of <see cref="MemIniFile"/>.
    /// </summary>
    /// <param name="path">The path of the file.</param>
    public MemIniFile(PathString path)
        : base(path)
    {
        // Memory-backed instances start with AutoFlush off, so changes reach disk only through
        // Flush or FlushAsync.
        AutoFlush = false;
    }

    /// <summary>
    /// Creates a clone of the current <see cref="MemIniFile"/> instance.
    /// </summary>
    /// <returns>The cloned instance.</returns>
    protected virtual MemIniFile OnClone() => new(this);

    /// <summary>
    /// Creates a clone of the current <see cref="MemIniFile"/> instance.
    /// </summary>
    /// <returns>The cloned instance.</returns>
    public MemIniFile Clone() => OnClone();

    /// <inheritdoc/>
    Object ICloneable.Clone() => Clone();


    /// <summary>
    /// Asynchronously creates a new <see cref="MemIniFile"/> instance.
    /// </summary>
    /// <param name="path">The path of the file.</param>
    /// <param name="cancellationToken">A token that allows the process to be cancelled.</param>
    /// <returns>A ValueTask that will return the new instance once finished.</returns>
    public static async ValueTask<MemIniFile> CreateAsync(
        PathString path,
        CancellationToken cancellationToken = default)
    {
        // Unlike the constructor, this loads the file eagerly, before the instance is returned.
        var iniFile = new MemIniFile(path);
        await iniFile.ReloadAsync(cancellationToken).ConfigureAwait(false);

        return iniFile;
    }

    /// <summary>
    /// Gets the loaded *.ini file entries as key-value pairs in memory.
    /// </summary>
    /// <remarks>If the entries are null, the file will automatically be
    /// reloaded in a lazy fashion when this getter is called.</remarks>
    protected ConcurrentDictionary<IniValueKey, String> Entries
    {
        get
        {
            // Fast path.
            if (Interlocked.CompareExchange(ref _entries, default, default) is { } entries)
                return entries;

            // Slow path.
            Reload();
            // Reload is virtual, so an override may return without storing a dictionary. In that
            // case this throws instead of returning null.
            if (Interlocked.CompareExchange(ref _entries, default, default) is not { } reloadedEntries)
            {
                throw new IniFileException(
                    $"L'implementazione {this.GetType()}.{nameof(Reload)} non è riuscita a caricare il file.")
                {
                    Path = Path
                };
            }

            return reloadedEntries;
        }
        private set
        {
            // Swaps in the new dictionary and clears the old one, so anyone still holding the old
            // reference sees it empty. NeedsFlushing is reset because the new contents match what
            // was just loaded from disk.
            Interlocked.Exchange(ref _entries, value)?.Clear();
            NeedsFlushing = false;
        }
    }

    /// <summary>
    /// Asynchronously gets the loaded *.ini file entries as key-value pairs in memory.
    /// </summary>
    /// <remarks>If the entries are null, the file will automatically be
    /// reloaded in a lazy fashion when this getter is called.
    /// <para/>
    /// This method was not specifically tested yet.</remarks>
    protected async LibValueTask<ConcurrentDictionary<IniValueKey, String>> GetEntriesAsync(
        CancellationToken cancellationToken = default)
    {
        // Fast path.
        if (Interlocked.CompareExchange(ref _entries, default, default) is { } entries)
            return entries;

        // Slow path.
        await ReloadAsync(cancellationToken).ConfigureAwait(false);
        if (Interlocked.CompareExchange(ref _entries, default, default) is not { } reloadedEntries)
        {
            throw new IniFileException(
                $"L'implementazione {this.GetType()}.{nameof(ReloadAsync)} non è riuscita a caricare il file.")
            {
                Path = Path
            };
        }
        return reloadedEntries;
    }

    /// <summary>
    /// Override this method in a derived class to customize the behavior of the
    /// <see cref="Delete"/> method without the need to re-implement the common logic.
    /// </summary>
    /// <param name="entries">The loaded entries.</param>
    /// <param name="iniKey">The INI key.</param>
    /// <returns><b>True</b> if the entry was deleted, <b>false</b> otherwise.</returns>
    protected virtual Boolean OnDelete(ConcurrentDictionary<IniValueKey, String> entries, in IniValueKey iniKey)
    {
        return entries.TryRemove(iniKey, out _);
    }

    /// <summary>
    /// Override this method in a derived class to customize the behavior of the
    /// <see cref="DeleteSection"/> method without the need to re-implement the common logic.
    /// </summary>
    /// <param name="entries">The loaded entries.</param>
    /// <param name="sectionName">The name of the section to delete.</param>
    /// <returns><b>True</b> if the section was deleted, <b>false</b> otherwise.</returns>
    protected virtual Boolean OnDeleteSection(
        ConcurrentDictionary<IniValueKey, String> entries,
        String sectionName)
    {
        var result = false;
        // Enumerating a ConcurrentDictionary while removing from it does not throw. The result is
        // true if at least one key of the section was removed.
        foreach (var kvp in entries.Where(kvp => IniValueKey.StringComparer.Equals(kvp.Key.Section, sectionName)))
        {
            if (entries.TryRemove(kvp.Key, out _))
                result = true;
        }

        return result;
    }

    /// <summary>
    /// Override this method in a derived class to customize the behavior of the
    /// <see cref="ListSectionNames"/> method without the need to re-implement the common logic.
    /// </summary>
    /// <param name="entries">The loaded entries.</param>
    /// <returns>A sequence of section names.</returns>
    protected virtual IEnumerable<String> OnListSectionNames(ConcurrentDictionary<IniValueKey, String> entries)
    {
        return entries.GetSectionNames();
    }

    /// <summary>
    /// Override this method in a derived class to customize the behavior of the
    /// <see cref="ListKeys"/> method without the need to re-implement the common logic.
    /// </summary>
    /// <param name="entries">The loaded entries.</param>
    /// <param name="sectionName">The name of the section.</param>
    /// <returns>A sequence of keys.</returns>
    protected virtual IEnumerable<String> OnListKeys(ConcurrentDictionary<IniValueKey, String> entries, String sectionName)
    {
        return entries.GetKeys(sectionName);
    }

    /// <summary>
    /// Override this method in a derived class to customize the behavior of the
    /// <see cref="Read"/> method without the need to re-implement the common logic.
    /// </summary>
    /// <param name="entries">The loaded entries.</param>
    /// <param name="iniKey">The INI key.</param>
    /// <returns>A span-like instance.</returns>
    protected virtual ReadOnlySpan<Char> OnRead(ConcurrentDictionary<IniValueKey, String> entries, in IniValueKey iniKey)
    {
        // A missing key returns an empty span, the same as a key stored with an empty value.
        return entries.TryGetValue(iniKey, out var rawValue)
            ? rawValue.AsSpan()
            : String.Empty.AsSpan();
    }

    /// <summary>
    /// Override this method in a derived class to customize the behavior of the
    /// <see cref="Write"/> method without the need to re-implement the common logic.
    /// </summary>
    /// <param name="entries">The loaded entries.</param>
    /// <param name="iniKey">The INI key.</param>
    /// <param name="rawValue">The raw value to write.</param>
    /// <returns>
    /// <b>True</b> if the entry is new or its value changed, so the file needs saving,
    /// <b>false</b> if it already held the same value.
    /// </returns>
    protected virtual Boolean OnWrite(
        ConcurrentDictionary<IniValueKey, String> entries,
        in IniValueKey iniKey,
        ReadOnlySpan<Char> rawValue)
    {
        var rawString = rawValue.ToString();
        // The check and the assignment are two separate steps. The return value reports whether
        // the key was missing or held another value just before the write.
        var isChanged = !entries.TryGetValue(iniKey, out var oldString) || oldString != rawString;
        entries[iniKey] = rawString;

        return isChanged;
    }

    /// <inheritdoc/>
    protected override Boolean OnDelete(in IniValueKey iniKey)
    {
        return this.OnDelete(this.Entries, in iniKey);
    }

    /// <inheritdoc/>
    protected override Boolean OnDeleteSection(String sectionName)
    {
        return this.OnDeleteSection(this.Entries, sectionName);
    }

    /// <inheritdoc/>
    protected override IEnumerable<String> OnListSectionNames()
    {
        return this.OnListSectionNames(this.Entries);
    }

    /// <inheritdoc/>
    protected override IEnumerable<String> OnListKeys(String sectionName)
    {
        return this.OnListKeys(this.Entries, sectionName);
    }

    /// <inheritdoc/>
    protected override ReadOnlySpan<Char> OnRead(in IniValueKey iniKey)
    {
        return this.OnRead(this.Entries, in iniKey);
    }

    /// <inheritdoc/>
    protected override Boolean OnWrite(in IniValueKey iniKey, ReadOnlySpan<Char> rawValue)
    {
        return this.OnWrite(this.Entries, in iniKey, rawValue);
    }

    /// <summary>
    /// Override this method in a derived class to customize the behavior of the
    /// <see cref="DeleteAsync"/> method without the need to re-implement the common logic.
    /// <para/>
    /// This method was not specifically tested yet.
    /// </summary>
    /// <param name="iniKey">The INI key.</param>
    /// <param name="cancellationToken">A token that allows the process to be cancelled.</param>
    /// <returns>An awaitable task returning true if the entry was deleted, false otherwise.</returns>
    protected async override LibValueTask<Boolean> OnDeleteAsync(IniValueKey iniKey, CancellationToken cancellationToken)
    {
        var entries = await this.GetEntriesAsync(cancellationToken).ConfigureAwait(false);

        return this.OnDelete(entries, in iniKey);
    }

    /// <summary>
    /// Override this method in a derived class to customize the behavior of the
    /// <see cref="DeleteSectionAsync"/> method without the need to re-implement the common logic.
    /// <para/>
    /// This method was not specifically tested yet.
    /// </summary>
    /// <param name="sectionName">The name of the section.</param>
    /// <param name="cancellationToken">A token that allows the process to be cancelled.</param>
    /// <returns>An awaitable task returning true if the section was deleted, false otherwise.</returns>
    protected async override LibValueTask<Boolean> OnDeleteSectionAsync(String sectionName, CancellationToken cancellationToken)
    {
        var entries = await this.GetEntriesAsync(cancellationToken).ConfigureAwait(false);

        return this.OnDeleteSection(entries, sectionName);
    }

    /// <summary>
    /// Override this method in a derived class to customize the behavior of the
    /// <see cref="ListKeysAsync"/> method without the need to re-implement the common logic.
    /// <para/>
    /// This method was not specifically tested yet.
    /// </summary>
    /// <param name="sectionName">The name of the section.</param>
    /// <param name="cancellationToken">A token that allows the process to be cancelled.</param>
    /// <returns>An asynchronous sequence of keys.</returns>
    protected async override IAsyncEnumerable<String> OnListKeysAsync(
        String sectionName,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var entries = await this.GetEntriesAsync(cancellationToken).ConfigureAwait(false);
        var keys = this.OnListKeys(entries, sectionName);
        foreach (var key in keys)
        {
            // Cancellation is checked before each item, so a consumer can stop partway through the
            // sequence.
            cancellationToken.ThrowIfCancellationRequested();
            yield return key;
        }
    }

    /// <summary>
    /// Override this method in a derived class to customize the behavior of the
    /// <see cref="ListSectionNamesAsync"/> method without the need to re-implement the common logic.
    /// <para/>
    /// This method was not specifically tested yet.
    /// </summary>
    /// <param name="cancellationToken">A token that allows the process to be cancelled.</param>
    /// <returns>An asynchronous sequence of section names.</returns>
    protected async override IAsyncEnumerable<String> OnListSectionNamesAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var entries = await this.GetEntriesAsync(cancellationToken).ConfigureAwait(false);
        var sectionNames = this.OnListSectionNames(entries);
        foreach (var key in sectionNames)
        {
            cancellationToken.ThrowIfCancellationRequested();
            yield return key;
        }
    }

    /// <summary>
    /// Override this method in a derived class to customize the behavior of the
    /// <see cref="ReadAsync"/> method without the need to re-implement the common logic.
    /// <para/>
    /// This method was not specifically tested yet.
    /// </summary>
    /// <param name="iniKey">The INI key.</param>
    /// <param name="cancellationToken">A token that allows the process to be cancelled.</param>
    /// <returns>An awaitable task returning the raw value.</returns>
    protected async override LibValueTask<String> OnReadAsync(IniValueKey iniKey, CancellationToken cancellationToken)
    {
        var entries = await this.GetEntriesAsync(cancellationToken).ConfigureAwait(false);

        // The span is turned into a string because a span cannot be returned from an async method.
        return this.OnRead(entries, in iniKey).ToString();
    }

    /// <summary>
    /// Override this method in a derived class to customize the behavior of the
    /// <see cref="WriteAsync"/> method without the need to re-implement the common logic.
    /// <para/>
    /// This method was not specifically tested yet.
    /// </summary>
    /// <param name="iniKey">The INI key.</param>
    /// <param name="rawValue">The raw value to write.</param>
    /// <param name="cancellationToken">A token that allows the process to be cancelled.</param>
    /// <returns>
    /// An awaitable task returning true if the entry is written for the first time (it did not exist),
    /// false if the behavior replaced the old value.
    /// </returns>
    protected async override LibValueTask<Boolean> OnWriteAsync(IniValueKey iniKey, ReadOnlyMemory<Char> rawValue, CancellationToken cancellationToken)
    {
        var entries = await this.GetEntriesAsync(cancellationToken).ConfigureAwait(false);

        return this.OnWrite(entries, in iniKey, rawValue.Span);
    }

    /// <summary>
    /// As common pattern, creates an object that can optionally be used to
    /// synchronize an *.ini file.
    /// </summary>
    /// <param name="fs">The stream of the opened *.ini file.</param>
    /// <returns>The object used for synchronization, or null if not required.</returns>
    protected virtual Semaphore? GetCrossProcessSyncObject(FileStream fs)
    {
        // .NET supports named semaphores only on Windows; elsewhere the file is read and written
        // without a cross-process lock.
        if (!this.UseCrossProcessSynchronization || !IsWindows)
            return null;

        // The name comes from the file's node identifier, written as 16 hex digits, not from its
        // path. Two different paths to the same file therefore share one semaphore. The Global
        // prefix lets it be seen across sessions on Windows.
        var semaphoreName = $"Global\\XdkIniFile@{fs.GetNodeIdentifier():x16}";
        // When none exists yet, the named constructor is used with an initial and maximum count
        // of 1, so it works as a mutex.
        if (Semaphore.TryOpenExisting(semaphoreName, out var result))
            return result;

        // We still need to make sure that any instance of this INI file using the
        // same name, no matter where that was created, will open the same semaphore.
        return new Semaphore(1, 1, semaphoreName);
    }

    /// <summary>
    /// The buffer is twice the maximum value length. For example, a MaximumValueLength of 4096
    /// gives an 8192 buffer.
    /// </summary>
    private Int32 FileBufferSize
        => this.Options.MaximumValueLength * 2;

    /// <inheritdoc/>
    public override void Reload()
    {
        // The reloading process of MemIniFile is broken in two steps:
        // 1) Load the entries into a new dictionary.
        // 2) Store the new dictionary.
        // This way we're not leaving an opened file handle in case
        // the Entries getter will attempt to reload.
        var entries = new ConcurrentDictionary<IniValueKey, String>();
        this.OnReload(entries);
        // The new dictionary is stored only after OnReload returns. If reading or parsing throws,
        // the previous entries stay in place.
        this.Entries = entries;
    }

    /// <inheritdoc/>
    public override async ValueTask ReloadAsync(CancellationToken cancellationToken = default)
    {
        // The reloading process of MemIniFile is broken in two steps:
        // 1) Load the entries into a new dictionary.
        // 2) Store the new dictionary.
        // This way we're not leaving an opened file handle in case
        // the Entries getter will attempt to reload.
        var entries = new ConcurrentDictionary<IniValueKey, String>();
        await this.OnReloadAsync(entries, cancellationToken).ConfigureAwait(false);
        this.Entries = entries;
    }

    /// <summary>
    /// Override this method in a derived class to customize the behavior of the
    /// <see cref="Reload"/> method without the need to re-implement the common logic.
    /// </summary>
    /// <param name="entries">The collection to possibly populate with entries imported from the current *.ini file.</param>
    protected virtual void OnReload(ConcurrentDictionary<IniValueKey, String> entries)
    {
        // OpenOrCreate means a missing file is created empty and loads as no entries.
        // FileShare.ReadWrite lets other processes keep the file open at the same time.
        using var fs = new FileStream(
            this.Path,
            FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite,
            this.FileBufferSize,
            FileOptions.SequentialScan);

        // This detects a byte order mark when present, else reads UTF-8. leaveOpen is false, so
        // disposing the reader also closes fs.
        using var sr = new StreamReader(fs, Encoding.UTF8, true, this.FileBufferSize, false);

        // Declared after fs and sr, so it is disposed before them. The semaphore handle is closed
        // while the file is still open.
        using var sysMux = this.GetCrossProcessSyncObject(fs);
        // The lock is taken only after the file is opened, because its name depends on the file's
        // identity. It is released in finally so a parse failure cannot leave other processes
        // blocked.
        sysMux?.WaitOne();
        try
        {
            // Lines that appear before any section header are stored under the empty-string
            // section.
            var currentSection = String.Empty;
            while (sr.ReadLine() is { } line)
            {
                this.ParseLine(entries, line, ref currentSection);
            }
        }
        finally
        {
            sysMux?.Release();
        }
    }

    /// <summary>
    /// Override this method in a derived class to customize the behavior of
    /// the <see cref="ReloadAsync"/> method without the need to re-implement
    /// the common logic.
    /// </summary>
    /// <param name="entries">The collection to possibly populate with entries imported from the current *.ini file.</param>
    /// <param name="cancellationToken">A token that allows the process to be cancelled.</param>
    /// <returns>An awaitable value task.</returns>
    protected virtual async ValueTask OnReloadAsync(ConcurrentDictionary<IniValueKey, String> entries, CancellationToken cancellationToken)
    {
        await using var fs = new FileStream(
            this.Path,
            FileMode.OpenOrCreate,
            FileAccess.Read,
            FileShare.ReadWrite,
            this.FileBufferSize,
            FileOptions.SequentialScan | FileOptions.Asynchronous).AsLibAwaitable();

        using var sr = new StreamReader(fs, Encoding.UTF8, true, this.FileBufferSize, false);

        using var sysMux = this.GetCrossProcessSyncObject(fs);
        if (sysMux != null)
            await sysMux.WaitOneAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var currentSection = String.Empty;
            while (await sr.ReadLineAsync().ConfigureAwait(false) is { } line)
            {
                this.ParseLine(entries, line, ref currentSection);
            }
        }
        finally
        {
            sysMux?.Release();
        }
    }

    private void ParseLine(ConcurrentDictionary<IniValueKey, String> entries, String line, ref String currentSection)
    {
        var lineSpan = line.AsSpan().Trim();
        if (lineSpan.IsEmpty)
            return;

        // A trimmed line that starts with '[' and ends with ']' sets the section, with its inner
        // text kept as is. For example "[ a ]" gives " a ", and "[]" gives the empty section. A
        // lone "[" does not match, because its last character is '['.
        if (lineSpan[0] == '[' && lineSpan[^1] == ']')
            currentSection = lineSpan[1..^1].ToString();
        else
        {
            // Only the first '=' splits the line, so "a=b=c" gives key "a" and value "b=c". Lines
            // with no '=' are ignored.
            var i0 = lineSpan.IndexOf('=');
            if (i0 < 0)
                return;

            // The key and value are not trimmed around '='. For example "a = b" gives key "a " and
            // value " b".
            var key = lineSpan[..i0];
            // A line ending in '=' gives an empty value. Slicing past the end is avoided by this
            // length check.
            var value = lineSpan.Length <= i0 + 1
                ? default(ReadOnlySpan<Char>)
                : lineSpan[(i0 + 1)..];

            // An indexer assignment, so if a section/key pair appears again, the later line
            // overwrites the earlier one.
            entries[new(currentSection, key.ToString())] = value.ToString();
        }
    }

    /// <inheritdoc/>
    public override void Flush()
    {
        // Copy and send to the underlying .ini file engine.
        var entries = this.Entries;
        // The file is truncated only once the cross-process lock is held, then the whole file is
        // rewritten from the in-memory entries.
        using var fs = new FileStream(
            this.Path,
            FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite,
            this.FileBufferSize,
            FileOptions.SequentialScan);

        // Written without a byte order mark. The reader accepts files either with or without one.
        using var sw = new StreamWriter(fs, Utf8WithoutBom, this.FileBufferSize, false);

        using var sysMux = this.GetCrossProcessSyncObject(fs);
        sysMux?.WaitOne();
        try
        {
            fs.SetLength(0);
            foreach (var section in this.ExportSections(entries))
            {
                sw.WriteLine("[" + section.Key + "]");
                foreach (var entry in this.ExportEntries(section))
                    sw.WriteLine(entry.Key.EntryKey + "=" + entry.Value);
            }

            // Ends the file with one extra empty line, which the parser skips on reload.
            sw.WriteLine();
        }
        finally
        {
            sysMux?.Release();
        }

        // Reached only if every write succeeded. If an exception is thrown, NeedsFlushing keeps
        // its previous value.
        this.NeedsFlushing = false;
    }

    /// <inheritdoc/>
    public override async ValueTask FlushAsync(CancellationToken cancellationToken = default)
    {
        // Taken before the file is opened, so a lazy reload never runs while this method's write
        // handle is open.
        var entries = this.Entries;

        // Copy and send to the underlying .ini file engine.
        await using var fs = new FileStream(
            this.Path,
            FileMode.OpenOrCreate,
            FileAccess.Write,
            FileShare.ReadWrite,
            this.FileBufferSize,
            FileOptions.SequentialScan | FileOptions.Asynchronous).AsLibAwaitable();

        await using var swAwaitable = new StreamWriter(fs, Utf8WithoutBom, this.FileBufferSize, false).AsLibAwaitable();
        var sw = swAwaitable.Value;

        using var sysMux = this.GetCrossProcessSyncObject(fs);
        // The wait can be cancelled. If cancelled, the file is left as it was and nothing is
        // written.
        if (sysMux != null)
            await sysMux.WaitOneAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            fs.Value.SetLength(0);
            foreach (var section in this.ExportSections(entries))
            {
                await sw.WriteLineAsync("[" + section.Key + "]").ConfigureAwait(false);
                foreach (var entry in this.ExportEntries(section))
                    await sw.WriteLineAsync(entry.Key.EntryKey + "=" + entry.Value).ConfigureAwait(false);
            }

            await sw.WriteLineAsync().ConfigureAwait(false);
        }
        finally
        {
            sysMux?.Release();
        }

        this.NeedsFlushing = false;
    }

    private IOrderedEnumerable<IGrouping<String, KeyValuePair<IniValueKey, String>>> ExportSections(
        ConcurrentDictionary<IniValueKey, String> entries)
    {
        // Sections are grouped and ordered by OrderBy's default string comparer, not by
        // IniValueKey.StringComparer. Entries under the empty section are written as "[]", which
        // reloads into the same empty section.
        return entries
            .GroupBy(kvp => kvp.Key.Section)
            .OrderBy(group => group.Key);
    }

    private IOrderedEnumerable<KeyValuePair<IniValueKey, String>> ExportEntries(IEnumerable<KeyValuePair<IniValueKey, String>> sectionEntries)
    {
        // Keys within a section are sorted the same way, so the output does not depend on
        // dictionary order.
        return sectionEntries.OrderBy(kvp => kvp.Key.EntryKey);
    }
}
