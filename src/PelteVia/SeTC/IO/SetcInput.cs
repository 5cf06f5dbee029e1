/*
 * Wraps a stream, string or byte array as one read source offering a text reader, a binary reader
 * and a raw stream, each built on first access. For a stream source the views share that stream
 * and its position. For string and byte sources the text reader reads its own copy, apart from the
 * binary stream. Disposal releases only the views already built, and the stream only when it is
 * owned. Implicit conversions let a source be passed straight in and a view be taken straight out.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PelteVia.SeTC.IO;

public readonly struct SetcInput : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// ExecutionAndPublication makes concurrent first access build a single reader, so two threads
    /// never end up with different readers over one stream.
    /// </summary>
    const LazyThreadSafetyMode ThreadSafety = LazyThreadSafetyMode.ExecutionAndPublication;
    readonly Lazy<TextReader> _textReader;
    readonly Lazy<BinaryReader> _binReader;
    readonly Lazy<Stream> _binStream;
    readonly bool _disposeStream;

    public SetcInput(Stream source, Encoding? encoding = null, bool leaveOpen = false, int bufferSize = (-1))
    {
        _disposeStream = !leaveOpen;

        if (encoding == null)
            encoding = Encoding.UTF8;

        // Byte order mark detection is on, so a BOM in the stream overrides the given encoding for
        // the text view.
        _textReader = new Lazy<TextReader>(() => new StreamReader(source, encoding, true, bufferSize, leaveOpen), ThreadSafety);
        _binReader = new Lazy<BinaryReader>(() => new BinaryReader(source, encoding, leaveOpen), ThreadSafety);
        // The caller's stream is stored as an already created value, so Dispose closes it even if
        // it was never read, unless leaveOpen is set.
        _binStream = new Lazy<Stream>(source);
    }

    public SetcInput(string source, Encoding? encoding = null)
    {
        _disposeStream = true;

        if (encoding == null)
            encoding = Encoding.Default;

        _textReader = new Lazy<TextReader>(() => new StringReader(source), ThreadSafety);

        // Strings default to Encoding.Default, unlike the UTF-8 default of the stream and byte
        // array sources.
        var binStream = new Lazy<Stream>(() => new global::PelteVia.IO.StringStream(source, encoding, false), ThreadSafety);

        _binReader = new Lazy<BinaryReader>(() => new BinaryReader(binStream.Value, encoding, false), ThreadSafety);
        _binStream = binStream;
    }

    public SetcInput(byte[] source, Encoding? encoding = null)
    {
        _disposeStream = true;

        if (encoding == null)
            encoding = Encoding.UTF8;

        _textReader = new Lazy<TextReader>(() => new StringReader(encoding.GetString(source)), ThreadSafety);

        var binStream = new Lazy<Stream>(() => new MemoryStream(source, false), ThreadSafety);

        _binReader = new Lazy<BinaryReader>(() => new BinaryReader(binStream.Value, encoding, false), ThreadSafety);
        _binStream = binStream;
    }

    public TextReader TextReader => _textReader.Value;
    public BinaryReader BinaryReader => _binReader.Value;
    public Stream BinaryStream => _binStream.Value;

    public void Dispose()
    {
        if (_textReader.IsValueCreated)
            _textReader.Value.Dispose();

        if (_binReader.IsValueCreated)
            _binReader.Value.Dispose();

        if (_disposeStream && _binStream.IsValueCreated)
            _binStream.Value.Dispose();
    }

    public async ValueTask DisposeAsync()
    {
        if (_textReader.IsValueCreated)
            _textReader.Value.Dispose();

        if (_binReader.IsValueCreated)
            _binReader.Value.Dispose();

        if (_disposeStream && _binStream.IsValueCreated)
            await _binStream.Value.DisposeAsync().ConfigureAwait(false);
    }

    public static implicit operator SetcInput(Stream sourceStream) => new SetcInput(sourceStream);
    public static implicit operator SetcInput(string sourceString) => new SetcInput(sourceString);
    public static implicit operator SetcInput(byte[] sourceBuffer) => new SetcInput(sourceBuffer);

    public static implicit operator TextReader(SetcInput input) => input.TextReader;
    public static implicit operator BinaryReader(SetcInput input) => input.BinaryReader;
    public static implicit operator Stream(SetcInput input) => input.BinaryStream;
}
