/*
 * Splits a character buffer into the strings that end with '\0' characters, read lazily. Each
 * enumerator keeps its own cursor over the shared buffer. Enumeration stops at the first empty
 * entry or when no terminator remains.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace PelteVia.Formats.Ini.Internals;

internal sealed class WinIniFileEnumerator : IEnumerable<string>
{
    private ReadOnlyMemory<char> Buffer { get; }
    public WinIniFileEnumerator(ReadOnlyMemory<char> buffer) => Buffer = buffer;

    public IEnumerator<string> GetEnumerator()
    {
        return new Enumerator(this);
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    private sealed class Enumerator : IEnumerator<string>
    {
        private readonly WinIniFileEnumerator _parent;
        /// <summary>
        /// High starts at -1 so the first MoveNext sets Low to 0. High holds the index of the
        /// terminating null, which Current leaves out.
        /// </summary>
        private (int Low, int High) _cursor = (0, -1);
        public Enumerator(WinIniFileEnumerator parent) => _parent = parent;

        public string Current => _parent.Buffer.Span[_cursor.Low.._cursor.High].ToString();
        object IEnumerator.Current => Current;

        public bool MoveNext()
        {
            _cursor.Low = _cursor.High + 1;
            var retainingBuffer = _parent.Buffer.Span[_cursor.Low..];
            var nextNullIndex = retainingBuffer.IndexOf('\0');
            // Zero means an empty entry, so "ab\0\0x\0" yields only "ab". Negative means no
            // terminator, so a trailing fragment without one is never yielded.
            if (nextNullIndex <= 0) return false;
            _cursor.High = _cursor.Low + nextNullIndex;
            return true;
        }
        public void Reset() => _cursor = (0, -1);

        public void Dispose()
        {
        }
    }
}
