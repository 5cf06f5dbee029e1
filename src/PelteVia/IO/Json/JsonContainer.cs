/*
 * Keeps appended JSON values in a temporary file that is deleted when the stream closes, and reads
 * them back through a memory-mapped view. Each append goes through MmfWriter, wrapped by
 * AsConcurrent. It serializes at the end of the stream and then swaps in a new reference-counted
 * MmfReader that maps the file at its new size. Reads take a reference on the current map, read
 * one view for the requested position and release it, so a map replaced mid-read is disposed only
 * after its last reader finishes.
 */
using System.IO.MemoryMappedFiles;
using System.Text.Json;
using System.Threading;
using PelteVia.IO.Json.Concurrent;

namespace PelteVia.IO.Json;

public class JsonContainer : IConcurrentJsonContainerReader, IConcurrentJsonContainerWriter, IDisposable, IAsyncDisposable
{
    private readonly FileStream _fileStream;
    private readonly IConcurrentJsonContainerWriter _writer;
    private MmfReader? _mmf;
    public JsonSerializerOptions? SerializerOptions { get; init; }

    public JsonContainer()
    {
        var dataPath = Path.GetTempFileName();
        _fileStream = new FileStream(dataPath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read, 4096,
            FileOptions.DeleteOnClose | FileOptions.SequentialScan | FileOptions.Asynchronous);
        _mmf = null;
        _writer = new MmfWriter(this).AsConcurrent();
    }

    /// <summary>
    /// Returns the container itself, because it already implements the concurrent reader and writer
    /// interfaces, so ConcurrentJsonContainerReader adds no lock around it.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public JsonContainer AsConcurrent() => this;

    public async ValueTask<object?> ReadAsync(JsonContainerPosition position, Type valueType,
        JsonSerializerOptions? serializerOptions = null, CancellationToken cancellationToken = default)
    {
        // An empty file has no map yet, since no append has run ReloadReader.
        if (_fileStream.Length < 1)
        {
            throw new IOException("Tentativo di accesso ad un contenitore vuoto.");
        }

        // The reference is released in finally; without it the map's count never reaches zero and
        // a replaced map is never disposed.
        var mmf = AcquireReader();
        try
        {
            // Offset and length come from the JsonContainerPosition returned by AppendAsync, so
            // the read-only view covers exactly that entry.
            var viewStream =
                mmf.Instance.CreateViewStream(position.Offset, position.Length, MemoryMappedFileAccess.Read);
            await using var _ = viewStream.ConfigureAwait(false);

            return await JsonSerializer
                .DeserializeAsync(viewStream, valueType, serializerOptions ?? SerializerOptions, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            mmf.Release();
        }
    }

    public ValueTask<JsonContainerPosition>
        AppendAsync(object? value, Type valueType, JsonSerializerOptions? serializerOptions = null,
            CancellationToken cancellationToken = default)
        => _writer.AppendAsync(value, valueType, serializerOptions, cancellationToken);

    public void Dispose()
    {
        // Drops the container's own reference; readers still holding one keep the map alive until
        // they release it.
        Interlocked.Exchange(ref _mmf, null)?.Release();
        _fileStream.Dispose();
    }

    public ValueTask DisposeAsync()
    {
        Interlocked.Exchange(ref _mmf, null)?.Release();
        return _fileStream.DisposeAsync();
    }

    /// <summary>
    /// The new map covers the file as it is now, and the old one loses the container's reference.
    /// Example: map A at count 1, a reader acquires it (2), an append swaps in B and releases A
    /// (1), the reader releases (0) and A is disposed.
    /// </summary>
    private void ReloadReader() => Interlocked.Exchange(ref _mmf, new MmfReader(_fileStream))?.Release();

    /// <summary>
    /// CompareExchange with null for both values changes nothing and serves as an atomic read of
    /// _mmf.
    /// </summary>
    private MmfReader? GetReader() => Interlocked.CompareExchange(ref _mmf, null, null);

    /// <summary>
    /// Retries when TryAcquire fails because the map it read was swapped out and already reached
    /// zero; the next pass reads the newer map.
    /// </summary>
    private MmfReader AcquireReader()
    {
        MmfReader mmf;
        do
        {
            mmf = GetReader() ?? throw new IOException("Tentativo di lettura da un contenitore vuoto.");
        } while (!mmf.TryAcquire());

        return mmf;
    }

    /// <summary>
    /// Reference-counted map. The count starts at 1 for the container's own reference, and the map
    /// is disposed when the count drops to zero.
    /// </summary>
    private sealed class MmfReader(FileStream fileStream)
    {
        /// <summary>
        /// Capacity 0 maps the whole file at its current length, and leaveOpen true keeps the
        /// shared FileStream open when the map is disposed.
        /// </summary>
        public readonly MemoryMappedFile Instance = MemoryMappedFile.CreateFromFile(fileStream, null, 0,
            MemoryMappedFileAccess.Read, HandleInheritability.None, true);

        private int _acq = 1;
        
        public bool TryAcquire()
        {
            // Once Release has taken the count to zero the map is already disposed, and the caller
            // has to fetch the newer map.
            int current;
            do
            {
                current = Volatile.Read(ref _acq);
                if (current < 1)
                {
                    return false;
                }
            } while (Interlocked.CompareExchange(ref _acq, current + 1, current) != current);

            return true;
        }

        public void Release()
        {
            // Only the call that takes the count to zero disposes the map, so each reference must
            // be released exactly once.
            if (Interlocked.Decrement(ref _acq) == 0)
            {
                Instance.Dispose();
            }
        }
    }

    private sealed class MmfWriter(JsonContainer parent) : IJsonContainerWriter
    {
        public async ValueTask<JsonContainerPosition> AppendAsync(object? value, Type valueType,
            JsonSerializerOptions? serializerOptions = null,
            CancellationToken cancellationToken = default)
        {
            try
            {
                // The entry starts at the stream's current position, which is where the previous
                // append ended.
                var offset = parent._fileStream.Position;

                await JsonSerializer
                    .SerializeAsync(parent._fileStream, value, valueType, serializerOptions ?? parent.SerializerOptions,
                        cancellationToken)
                    .ConfigureAwait(false);

                // Flushing puts the bytes in the file before ReloadReader maps it.
                await parent._fileStream.FlushAsync(cancellationToken).ConfigureAwait(false);

                var length = parent._fileStream.Position - offset;

                return new JsonContainerPosition(offset, length);
            }
            finally
            {
                // Runs even when serialization fails, so a new map is created after every append
                // attempt.
                parent.ReloadReader();
            }
        }
    }
}
