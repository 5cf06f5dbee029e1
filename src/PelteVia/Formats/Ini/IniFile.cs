using System.Buffers;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using PelteVia.Collections.Concurrent;
using System.Collections.Concurrent;
using PelteVia.Formats.Ini.Internals;
using PelteVia.IO;

namespace PelteVia.Formats.Ini;

/// <summary>
/// Rappresenta un file INI nel formato "Windows Setup Initialization File" con localizzazione in memoria dei valori.
/// <para>Vedi: <see href="https://en.wikipedia.org/wiki/INI_file#Windows_Setup_Initialization_File_format" /></para>
/// </summary>
public class IniFile : MemIniFile
{
    /// <summary>
    /// Keys removed while changes are held in memory; on flush they are deleted from the file and
    /// listings leave them out until then.
    /// </summary>
    private readonly ConcurrentSet<IniValueKey> _deletedKeys;

    /// <summary>
    /// Sections removed while changes are held in memory; the same rules apply as for the deleted
    /// keys.
    /// </summary>
    private readonly ConcurrentSet<string>      _deletedSects;

    //https://learn.microsoft.com/en-us/windows/win32/api/winbase/nf-winbase-getprivateprofilestringw

    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "WritePrivateProfileStringW")]
    private static extern long WritePrivateProfileStringW( String section, String key, String value, String filePath );

    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "GetPrivateProfileStringW")]
    private static extern Int32 GetPrivateProfileStringW( String section, String key, String default_, [Out] Char[] value, Int32 size, String filePath );

    /// <inheritdoc />
    public IniFile( IniFile copyFrom ) : base( copyFrom )
    {
        // Copies the pending deletions so a clone lists and flushes the same state as its source.
        _deletedKeys  = new ConcurrentSet<IniValueKey>( copyFrom._deletedKeys );
        _deletedSects = new ConcurrentSet<String>( copyFrom._deletedSects, IniValueKey.StringComparer );
    }
    /// <inheritdoc />
    public IniFile( PathString path ) : base( path )
    {
        _deletedKeys  = new ConcurrentSet<IniValueKey>();
        _deletedSects = new ConcurrentSet<String>( IniValueKey.StringComparer );

        // Set through the property so that on Windows the in-memory entries start empty and every
        // write goes straight to the file.
        AutoFlush = true;
    }

    /// <summary>
    /// Asynchronously creates an <see cref="IniFile" /> instance and loads all ini entries from
    /// the specified file path into memory.
    /// </summary>
    /// <param name="path">The path to the INI file.</param>
    /// <param name="cancellationToken">Cancellation token for stopping the I/O operation.</param>
    public static async ValueTask<IniFile> CreateAsync( PathString path, CancellationToken cancellationToken )
    {
        var instance = new IniFile( path );
        await instance.ReloadAsync( cancellationToken ).ConfigureAwait( false );
        return instance;
    }
    /// <summary>
    /// Gets or sets a <see langword="bool" /> value that determines whether to flush the data immediately to disk or not.
    /// </summary>
    /// <returns>The auto flush value.</returns>
    public override Boolean AutoFlush
    {
        get => base.AutoFlush;
        set
        {
            base.AutoFlush = value;
            if (!IsWindows || !value)
                return;

            // With auto flush on Windows, reads fall through to the file, so entries still held in
            // memory would hide newer file contents; they are dropped without being written.
            Entries.Clear();
            NeedsFlushing = false;
        }
    }

    /// <inheritdoc />
    protected override MemIniFile OnClone() => new IniFile( this );
    /// <summary>
    /// Returns a duplicate of the current instance that has the same <see cref="AutoFlush" />
    /// and <see cref="MemIniFile.Options" /> settings and also contains a other in-memory object
    /// with the same ini entries.
    /// </summary>
    public new IniFile Clone() => (IniFile)this.OnClone();

    /// <inheritdoc />
    protected override Boolean OnDelete( ConcurrentDictionary<IniValueKey, String> entries, in IniValueKey iniKey )
    {
        if (IsWindows && AutoFlush)
        {
            // The file changes at once, so there is nothing in memory to remove and the call
            // reports false.
            WinDelete( base.Path, iniKey.Section, iniKey.EntryKey );
            return false;
        }

        // Recorded so listings hide the key and a later flush deletes it from the file.
        _deletedKeys.Add( iniKey );
        return base.OnDelete( entries, in iniKey );
    }

    /// <inheritdoc />
    protected override Boolean OnDeleteSection( ConcurrentDictionary<IniValueKey, String> entries, String sectionName )
    {
        if (IsWindows && AutoFlush)
        {
            WinDeleteSection( base.Path, sectionName );
            return false;
        }

        _deletedSects.Add( sectionName );
        return base.OnDeleteSection( entries, sectionName );
    }

    /// <inheritdoc />
    /// <exception cref="Win32Exception">An error occurred when calling the Windows API.</exception>
    protected override IEnumerable<String> OnListKeys( ConcurrentDictionary<IniValueKey, String> entries, String sectionName )
    {
        if (!IsWindows)
            return base.OnListKeys( entries, sectionName );
        // A section deleted but not yet flushed reports only the keys written since, even though
        // the file still holds the old ones.
        if (_deletedSects.Contains( sectionName, IniValueKey.StringComparer ))    return entries.GetKeys( sectionName );

        IEnumerable<String> ts = WinListKeys( base.Path, sectionName, this.Options );
        // In-memory keys come first; Distinct drops those that also appear in the file, compared
        // with the ini string comparer.
        if (!entries.IsEmpty)
            ts = entries.GetKeys( sectionName ).Concat( ts ).Distinct( IniValueKey.StringComparer );

        // Keys deleted from this section but not yet flushed are hidden from the merged list.
        return ts.Except
            (
                _deletedKeys.Where( iniPath => IniValueKey.StringComparer.Equals( iniPath.Section, sectionName ) ).Select( iniPath => iniPath.EntryKey )
              , IniValueKey.StringComparer
            );
    }

    /// <inheritdoc />
    /// <exception cref="Win32Exception">An error occurred when calling the Windows API.</exception>
    protected override IEnumerable<String> OnListSectionNames( ConcurrentDictionary<IniValueKey, String> entries )
    {
        if (!IsWindows)
            return base.OnListSectionNames( entries );

        IEnumerable<String> ts = WinListSectionNames( base.Path, Options );
        if (!entries.IsEmpty)
            ts = entries.GetSectionNames().Concat( ts ).Distinct( IniValueKey.StringComparer );

        return ts.Except( _deletedSects.Except( entries.GetSectionNames(), IniValueKey.StringComparer ), IniValueKey.StringComparer );
    }

    /// <inheritdoc />
    protected override ReadOnlySpan<Char> OnRead( ConcurrentDictionary<IniValueKey, String> entries, in IniValueKey iniKey )
    {
        ReadOnlySpan<Char> t = base.OnRead( entries, in iniKey );
        // An empty in-memory value is treated as missing, so on Windows an entry written as empty
        // falls back to whatever the file holds.
        return !IsWindows || !t.IsEmpty ? t : this.WinRead( iniKey.Section, iniKey.EntryKey );
    }

    /// <inheritdoc />
    /// <exception cref="Win32Exception">An error occurred when calling the Windows API.</exception>
    protected override Boolean OnWrite( ConcurrentDictionary<IniValueKey, String> entries, in IniValueKey iniKey, ReadOnlySpan<Char> rawValue )
    {
        // Writing revives a key marked deleted; otherwise the next flush would delete it again. On
        // Windows with changes held in memory a deleted section stays marked, and the flush clears
        // it before writing the new entries.
        if (!IsWindows || AutoFlush)
            _deletedSects.Remove( iniKey.Section );
        _deletedKeys.Remove( iniKey );
        if (!IsWindows || !AutoFlush)
            return base.OnWrite( entries, in iniKey, rawValue );

        WinWrite( base.Path, iniKey.Section, iniKey.EntryKey, rawValue.ToString() );
        return false;
    }

    /// <inheritdoc />
    protected override void OnReload( ConcurrentDictionary<IniValueKey, String> entries )
    {
        // if on windows cache is not used, we don't need to do anything
        if (!IsWindows)
            base.OnReload( entries );
    }

    /// <inheritdoc />
    protected override ValueTask OnReloadAsync( ConcurrentDictionary<IniValueKey, String> entries, CancellationToken cancellationToken )
    {
        // if on windows cache is not used, we don't need to do anything
        return IsWindows ? default : base.OnReloadAsync( entries, cancellationToken );
    }

    /// <summary>
    /// Flushes the contents buffer to disk immediately.
    /// <para>If <see cref="IniFile.AutoFlush"/> is <see langword="true"/> this method does nothing as it is done automatically on each written entry.</para>
    /// </summary>
    public override void Flush()
    {
        // With auto flush every change has already reached the file, and the deletion sets stay
        // empty.
        if (IsWindows && AutoFlush)
            return;

        if (IsWindows)
            this.WinFlush();
        else
            base.Flush();

        _deletedKeys.Clear();
        _deletedSects.Clear();
    }

    /// <summary>
    /// Asynchronously flushes the contents buffer to disk immediately.
    /// <para>If <see cref="IniFile.AutoFlush"/> is <see langword="true"/> this method does nothing as it is done automatically on each written entry.</para>
    /// </summary>
    /// <param name="cancellationToken">Cancellation token for stopping the I/O operation.</param>
    /// <exception cref="Win32Exception">An error occurred when calling the Windows API.</exception>
    /// <exception cref="InvalidOperationException">An I/O error occurred (<see cref="IOException" /> is inner exception).</exception>
    public override async ValueTask FlushAsync( CancellationToken cancellationToken = default )
    {
        if (IsWindows && AutoFlush)
            return;

        if (IsWindows)
        {
            // Yields first so the blocking Windows calls run after control returns to the caller.
            await Task.Yield();
            this.WinFlush();
        }
        else
            await base.FlushAsync( cancellationToken ).ConfigureAwait( false );

        _deletedSects.Clear();
        _deletedKeys.Clear();
    }

    #region windows

        /// <exception cref="Win32Exception">An error occurred when calling the Windows API.</exception>
    private static void WinWrite( String filePath, String section, String key, String value )
    {
        Int64 _ = WritePrivateProfileStringW( section, key, value, System.IO.Path.GetFullPath( filePath ) );
        // WritePrivateProfileString returns zero on failure, and the error code is read right
        // away, before another call can replace it.
        if (_ == 0)
            throw new Win32Exception( Marshal.GetLastWin32Error() );
    }

    private static void WinDelete( String filePath, String section, String key )
    {
        // A null value makes the system remove the key.
        WritePrivateProfileStringW( section, key, value: null, System.IO.Path.GetFullPath( filePath ) );
    }

    private static void WinDeleteSection( String filePath, String section )
    {
        // A null key makes the system remove the whole section.
        WritePrivateProfileStringW( section, key: default, value: null, System.IO.Path.GetFullPath( filePath ) );
    }

    private static readonly ArrayPool<Char> WinBufferPool = ArrayPool<Char>.Create();

    private static ReadOnlyMemory<Char> WinRead( String filePath, String section, String key, IniFileOptions options )
    {
        Char[] buffer = WinBufferPool.Rent( options.MaximumValueLength );
        try
        {
            // Returns the number of characters copied, without the terminating null, so only that
            // much of the pooled buffer is used. A value longer than MaximumValueLength is cut
            // short.
            Int32 resultCount = GetPrivateProfileStringW( section, key, default, buffer, buffer.Length, System.IO.Path.GetFullPath( filePath ) );

            // Copied out because the pooled buffer goes back to the pool in finally and may be
            // reused.
            var          entries = GC.AllocateUninitializedArray<Char>( resultCount, false );
            ReadOnlySpan<Char> span    = buffer.AsSpan( 0, resultCount );
            span.CopyTo( entries );

            return entries.AsMemory( 0, resultCount );
        }
        finally
        {
            WinBufferPool.Return( buffer );
        }
    }

    private ReadOnlySpan<Char> WinRead( String section, String key ) => WinRead( base.Path, section, key, this.Options ).Span;

    private static WinIniFileEnumerator WinListKeys( String filePath, String? section, IniFileOptions options )
    {
        // With a null key the system fills the buffer with every key name in the section, each
        // ending in a null.
        var result = WinRead( filePath, section, key: default, options );
        return new WinIniFileEnumerator( result );
    }

    private static WinIniFileEnumerator WinListSectionNames( String filePath, IniFileOptions options )
    {
        // With a null section the system lists the section names instead of keys.
        return WinListKeys( filePath, default, options );
    }

    /// <exception cref="Win32Exception">An error occurred when calling the Windows API.</exception>
    private void WinFlush()
    {
        // Deletions come before writes, so entries written after their section was marked deleted
        // survive the flush.
        foreach (String section in _deletedSects)
            WinDeleteSection( this.Path, section );

        foreach (IniValueKey deletedKey in _deletedKeys)
            WinDelete( this.Path, deletedKey.Section, deletedKey.EntryKey );

        foreach (KeyValuePair<IniValueKey, String> pair in Entries)
            WinWrite( this.Path, pair.Key.Section, pair.Key.EntryKey, pair.Value );
    }

    #endregion

}
