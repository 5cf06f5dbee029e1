/*
 * Adapts between strings and streams. One stream exposes a string's encoded bytes as a memory
 * stream. The other is write-only and decodes the bytes it receives into a StringBuilder.
 */
using System.Text;

namespace PelteVia.IO;

/// <summary>
/// Reads the bytes of a string in the given encoding.
/// </summary>
public sealed class StringStream(string source, Encoding encoding, bool writable) : MemoryStream(encoding.GetBytes(source), writable);

/// <summary>
/// Writes bytes into a <see cref="StringBuilder"/>, decoding them with the given encoding.
/// </summary>
public sealed class StringBuilderStream(StringBuilder destination, Encoding encoding) : Stream
{
    /// <summary>
    /// The decoder holds the bytes of a character split across two Write calls until the next call
    /// completes it.
    /// </summary>
    private readonly Decoder _decoder = encoding.GetDecoder();
    /// <summary>
    /// Counts bytes written, not characters appended; Position reports the same count.
    /// </summary>
    private long _length;

    public override bool CanRead => false;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    public override long Length => _length;
    public override long Position { get => _length; set => throw new NotSupportedException(); }

    public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));

    public override void Write(ReadOnlySpan<byte> buffer)
    {
        _length += buffer.Length;
        // Output is decoded in chunks of 256 chars, so the loop repeats until all input is used.
        // For example, 600 ASCII bytes take three passes: 256, 256 and 88 chars.
        Span<char> chars = stackalloc char[256];
        var completed = false;
        while (!completed)
        {
            _decoder.Convert(buffer, chars, flush: false, out var bytesUsed, out var charsUsed, out completed);
            destination.Append(chars[..charsUsed]);
            buffer = buffer[bytesUsed..];
            // Stops only when Convert reports completion and no input is left.
            completed &= buffer.IsEmpty;
        }
    }

    public override void Flush() { }
    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}
