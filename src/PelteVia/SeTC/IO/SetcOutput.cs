/*
 * Wraps a stream or a StringBuilder as one write target offering a text writer, a binary writer
 * and a raw stream, each built on first access. For a stream, both writers write into that same
 * stream. For a StringBuilder, the text writer appends directly, while the binary view goes
 * through a StringBuilderStream over the same builder. Disposal releases only what was built, text
 * writer first, and the stream only when it is owned.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PelteVia.SeTC.IO;

public readonly struct SetcOutput : IDisposable, IAsyncDisposable
{
    const LazyThreadSafetyMode ThreadSafety = LazyThreadSafetyMode.ExecutionAndPublication;
    readonly Lazy<TextWriter> _textWriter;
    readonly Lazy<BinaryWriter> _binWriter;
    readonly Lazy<Stream> _binStream;
    readonly bool _disposeStream;

    public SetcOutput(Stream destination, Encoding? encoding = null, bool leaveOpen = false, int bufferSize = (-1))
    {
        if (destination is null)
            throw new ArgumentNullException(nameof(destination));

        _disposeStream = !leaveOpen;

        if (encoding == null)
            encoding = Encoding.UTF8;

        _textWriter = new Lazy<TextWriter>(() => new StreamWriter(destination, encoding, bufferSize, leaveOpen), ThreadSafety);
        _binWriter = new Lazy<BinaryWriter>(() => new BinaryWriter(destination, encoding, leaveOpen), ThreadSafety);
        // The destination is stored as an already created value, so Dispose closes it unless
        // leaveOpen is set, even when nothing was written.
        _binStream = new Lazy<Stream>(destination);
    }

    public SetcOutput(StringBuilder destination, Encoding? encoding = null, IFormatProvider? formatProvider = null)
    {
        if (destination is null)
            throw new ArgumentNullException(nameof(destination));

        _disposeStream = true;

        // Defaults to Encoding.Default here, while the stream constructor defaults to UTF-8.
        if (encoding == null)
            encoding = Encoding.Default;

        _textWriter = new Lazy<TextWriter>(() => new StringWriter(destination, formatProvider), ThreadSafety);

        var binStream = new Lazy<Stream>(() => new global::PelteVia.IO.StringBuilderStream(destination, encoding), ThreadSafety);

        _binWriter = new Lazy<BinaryWriter>(() => new BinaryWriter(binStream.Value, encoding, false), ThreadSafety);
        _binStream = binStream;
    }

    public TextWriter TextWriter => _textWriter.Value;
    public BinaryWriter BinaryWriter => _binWriter.Value;
    public Stream BinaryStream => _binStream.Value;

    /// <summary>
    /// The text writer is disposed first, which flushes its buffered text into the stream before
    /// the binary writer and the stream are closed.
    /// </summary>
    public void Dispose()
    {
        if (_textWriter.IsValueCreated)
            _textWriter.Value.Dispose();

        if (_binWriter.IsValueCreated)
            _binWriter.Value.Dispose();

        if (_disposeStream && _binStream.IsValueCreated)
            _binStream.Value.Dispose();
    }

    public async ValueTask DisposeAsync()
    {
        if (_textWriter.IsValueCreated)
            await _textWriter.Value.DisposeAsync().ConfigureAwait(false);

        if (_binWriter.IsValueCreated)
            await _binWriter.Value.DisposeAsync().ConfigureAwait(false);

        if (_disposeStream && _binStream.IsValueCreated)
            await _binStream.Value.DisposeAsync().ConfigureAwait(false);
    }

    public static implicit operator SetcOutput(Stream destinationStream) => new SetcOutput(destinationStream);
    public static implicit operator SetcOutput(StringBuilder destinationStringBuilder) => new SetcOutput(destinationStringBuilder);

    /// <summary>
    /// There is no conversion to Stream; read BinaryStream to get the raw stream.
    /// </summary>
    public static implicit operator TextWriter(SetcOutput output) => output.TextWriter;
    public static implicit operator BinaryWriter(SetcOutput output) => output.BinaryWriter;
}
