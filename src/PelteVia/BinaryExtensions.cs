using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json.Serialization;
using PelteVia.Internals;
using static PelteVia.Linq.AsLinqMethods;

namespace PelteVia;

/// <summary>
/// Hidden from IntelliSense; the methods still show up as extensions on byte sequences and arrays.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public static class BinaryExtensions
{
    /// <summary>
    /// Converte l'enumerabile di byte <paramref name="bytes"/> in una rappresentazione esadecimale su ASCII.
    /// </summary>
    /// <param name="bytes">Enumerabile di byte da esprimere come stringa.</param>
    /// <returns>Stringa ASCII che rappresenta <paramref name="bytes"/> in esadecimale.</returns>
    public static string ToHex(this IEnumerable<byte>? bytes)
    {
        // A null sequence gives an empty string instead of throwing.
        if (bytes is null) return string.Empty;
        var buffer = bytes.AsCollection();
        // Capacity is two characters per byte, e.g. 3 bytes reserve 6 characters.
        var stringBuilder = new StringBuilder(buffer.Count * 2);
        foreach (byte b in buffer)
        {
            // Always two lowercase digits per byte, whatever the current culture, e.g. 10 becomes
            // "0a". Blob.ToHexString is uppercase by default, so the two outputs can differ in
            // case.
            stringBuilder.AppendFormat(CultureInfo.InvariantCulture, "{0:x2}", b);
        }
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Effettua un cast esplicito di <paramref name="enumerable"/> di byte su <see cref="Blob"/>.
    /// </summary>
    /// <param name="enumerable">Enumerabile di <see cref="byte"/> da cui ricavare un <see cref="Blob"/>.</param>
    /// <returns><see cref="Blob"/> con il contenuto desiderato.</returns>
    public static Blob ToBlob(this IEnumerable<byte> enumerable) => enumerable is Blob ? (Blob)enumerable : new(enumerable);

    /// <summary>
    /// Effettua un cast esplicito di <paramref name="array"/> di byte su <see cref="Blob"/>.
    /// </summary>
    /// <param name="array">Array di <see cref="byte"/> da cui ricavare un <see cref="Blob"/>.</param>
    /// <returns><see cref="Blob"/> con il contenuto desiderato.</returns>
    public static Blob ToBlob(this byte[] array) => new(array);
}

/// <summary>
/// Struttura immutabile di informazioni binarie qualsiasi.
/// </summary>
[JsonConverter(typeof(BlobJsonConverter))]
[DebuggerDisplay("{Data}")]
public readonly struct Blob :
    IReadOnlyList<byte>,
    IEquatable<IEnumerable<byte>>,
    IEquatable<Blob>
{
    /// <summary>
    /// Null only in default(Blob); every read goes through Data so that a default Blob behaves as
    /// empty.
    /// </summary>
    private readonly IReadOnlyList<byte> _data;
    private IReadOnlyList<byte> Data => _data ?? [];

    // Costruzione
    /// <summary>
    /// Inizializza un nuovo oggetto con la struttura specificata.
    /// </summary>
    /// <param name="data">Informazioni di inizializzazione dell'oggetto.</param>
    public Blob(IReadOnlyList<byte> data)
    {
        // A boxed Blob is unwrapped so Blobs never nest. Any other list, including a byte[], is
        // stored by reference, so later writes to that array show through this Blob.
        _data = data is Blob ? ((Blob)data).Data : data ?? [];
    }
    /// <summary>
    /// Inizializza un nuovo oggetto con le informazioni specificate.
    /// </summary>
    /// <param name="data">Informazioni di inizializzazione dell'oggetto.</param>
    public Blob(IEnumerable<byte>? data)
    {
        // Order matters. A Blob is unwrapped first, any read-only list is kept by reference, and
        // only other sequences are copied once into an array. Null becomes empty.
        IReadOnlyList<byte> dataList = data is Blob ? ((Blob)data).Data :
                                       data is IReadOnlyList<byte> readOnlyList ? readOnlyList :
                                       data?.ToArray() ?? [];
        _data = dataList;
    }

    // Conversioni
#pragma warning disable CA2225

    /// <summary>
    /// Effettua un cast implicito da un array di byte a <see cref="Blob"/>
    /// </summary>
    /// <param name="data">Array di byte da cui creare il <see cref="Blob"/></param>
    public static implicit operator Blob(byte[] data) => new(data);

    /// <summary>
    /// Effettua un cast esplicito da <see cref="Blob"/> a <see cref="byte"/>[]
    /// </summary>
    /// <param name="blob"><see cref="Blob"/> da cui creare l'array</param>
    public static explicit operator byte[](Blob blob) => blob.AsArray();


    /// <summary>
    /// Effettua un cast esplicito da <see cref="Blob"/> a <see cref="ArraySegment{T}"/>
    /// </summary>
    /// <param name="blob"><see cref="Blob"/> da cui creare il segmento di array</param>
    public static explicit operator ArraySegment<byte>(Blob blob) => blob.AsArraySegment();

    /// <summary>
    /// Copia il contenuto del <see cref="Blob"/> all'interno dell'array di byte restituito.
    /// </summary>
    public byte[] AsArray() => Data.AsArray();

    /// <summary>
    /// Se il contenuto è già un array di byte o un segmento di array, lo restituisce tale e quale. Altrimenti converte il contenuto in un array di byte e lo restituisce come segmento di array non mutabile.
    /// </summary>
    /// <returns><see cref="ArraySegment{T}"/> con il segmento di array relativo al Blob.</returns>
    public ArraySegment<byte> AsArraySegment()
    {
        // Array or segment storage is returned without copying, so the segment refers to the
        // Blob's own memory. Other lists are copied into a new array.
        return Data switch
        {
            ArraySegment<byte> seg => seg,
            byte[] bytes => new(bytes),
            _ => new(AsArray())
        };
    }

    /// <summary>
    /// Restituisce la rappresentazione <b>Base64</b> della stringa.
    /// </summary>
    /// <returns>Stringa che rappresenta i byte del <see cref="Blob"/> in <b>Base64</b>.</returns>
    public string ToBase64() => _data is not { Count: > 0 } ? string.Empty : Convert.ToBase64String(AsArraySegment());

    /// <summary>
    /// Restituisce la rappresentazione esadecimale della stringa.
    /// </summary>
    /// <param name="preferLowercase">Se true, usa caratteri unicode minuscoli per l'esadecimale.</param>
    /// <returns>Stringa che rappresenta i byte del <see cref="Blob"/> in esadecimale.</returns>
    public ReadOnlySpan<char> ToHexString(bool preferLowercase = false)
    {
        // Empty or default Blob: an empty span, with no allocation.
        if (_data is not {Count: >0}) return Array.Empty<char>();
        var span = AsArraySegment().AsSpan();
        // Uninitialized memory is fine because the loop writes both slots for every byte.
        char[] chars = GC.AllocateUninitializedArray<char>(span.Length * 2);
        // Values 10 to 15 count up from this letter, e.g. 11 becomes 'B', or 'b' when lowercase is
        // preferred.
        char aChar = preferLowercase ? 'a' : 'A';
        char ToChar(int val) => val >= 10 ? (char)(aChar + (val - 10)) : (char)('0' + val);
        for (int i = 0; i < span.Length; i++)
        {
            byte val = span[i];
            // Split into nibbles, e.g. 0x3C gives high 3 and low 12, which become "3C".
            int high = val >> 4;
            int low = val & 0x0f;
            chars[i * 2] = ToChar(high);
            chars[i * 2 + 1] = ToChar(low);
        }
        // The array converts implicitly to the returned span.
        return chars;
    }

    /// <summary>
    /// Restituisce il <see cref="Blob"/> codificato come stringa esadecimale
    /// </summary>
    public override string ToString() => ToHexString().ToString();

    /// <summary>
    /// Converte una stringa denotando una sequenza di byte in esadecimale nello stesso, se possibile.
    /// </summary>
    /// <param name="hexSpan">La stringa di caratteri formattata in esadecimale</param>
    /// <param name="blob">Se la conversione ha successo, conterrà i dati binari desiderati</param>
    /// <returns><see langword="true"/> se ha successo, <see langword="false"/> altrimenti</returns>
    /// <remarks>È possibile far precedere la stringa esadecimale dal prefisso <c>0x</c></remarks>
    public static bool TryFromHexString(ReadOnlySpan<char> hexSpan, out Blob blob)
    {
        // Trimming happens before the prefix check, so " 0xAB " is accepted. The match is ordinal,
        // so only lowercase "0x" is removed; "0X" then fails on the 'X'.
        hexSpan = hexSpan.Trim();
        // On every false return the out value stays default, which reads as an empty Blob.
        blob = default;
        if (hexSpan.StartsWith("0x".AsSpan()))
        {
            hexSpan = hexSpan[2..];
        }
        // An empty input, or a bare "0x", succeeds with an empty Blob.
        if (hexSpan.Length == 0) return true;
        // There is no implicit leading zero: "ABC" is rejected rather than read as 0x0ABC.
        if (hexSpan.Length % 2 != 0) return false;
        // One byte per pair of digits, e.g. 6 characters give 3 bytes.
        byte[] restArr = GC.AllocateArray<byte>(hexSpan.Length / 2);
        for (int i = 0; i < hexSpan.Length; i += 2)
        {
            // If either digit is invalid the partly filled array is discarded and nothing is
            // returned.
            if (!TryParseHexDigit(hexSpan[i], out byte top) || !TryParseHexDigit(hexSpan[i + 1], out byte bottom))
                return false;
            // e.g. "3c" gives (3 << 4) | 12 = 0x3C = 60.
            restArr[i / 2] = (byte)((top << 4) | bottom);
        }
        blob = new(restArr);
        return true;
    }
    /// <summary>
    /// Converte una stringa denotando una sequenza di byte in esadecimale nel valore originale.
    /// </summary>
    /// <param name="hexSpan">La stringa di caratteri formattata in esadecimale</param>
    /// <returns><see cref="Blob"/> risultante</returns>
    /// <exception cref="ArgumentException">Lanciata se la sequenza di caratteri non è riconosciuta come esadecimale</exception>
    /// <remarks>È possibile far precedere la stringa esadecimale dal prefisso <c>0x</c></remarks>
    public static Blob FromHexString(ReadOnlySpan<char> hexSpan)
    {
        // Same rules as TryFromHexString, but a failure throws ArgumentException.
        return TryFromHexString(hexSpan, out var b) ? b : throw new ArgumentException("Sequenza di caratteri non supportata", nameof(hexSpan));
    }

    /// <summary>
    /// Converte una stringa di caratteri codificata come Base64 nei dati binari equivalenti, se possibile.
    /// </summary>
    /// <param name="base64">La stringa Base64 particolare da decodificare.</param>
    /// <param name="blob">Se la stringa viene decodificata con successo, contiene un <see cref="Blob"/> con valore diverso da <see langword="null"/>. Altrimenti potrebbe non esserci un Blob o contenere un Blob vuoto.</param>
    /// <returns><see langword="true"/> se la stringa è stata decodificata con successo, <see langword="false"/> altrimenti.</returns>
    public static bool TryFromBase64(string base64, out Blob blob)
    {
        // Null, empty or whitespace-only input counts as success with an empty Blob.
        blob = default;
        if (string.IsNullOrWhiteSpace(base64))
            return true;
        // Input length in bytes always suffices, since Base64 decodes to at most 3 bytes per 4
        // characters, e.g. 8 characters give at most 6 bytes.
        byte[] buffer = GC.AllocateArray<byte>(base64.Length);
        // Invalid characters or bad padding return false here instead of throwing.
        if (!Convert.TryFromBase64String(base64, buffer, out int written))
            return false;
        // The segment limits Count to the decoded bytes, while the whole oversized buffer stays
        // referenced.
        blob = new(new ArraySegment<byte>(buffer, 0, written));
        return true;
    }

    /// <summary>
    /// Converte una stringa di caratteri in formato Base64 nel suo originale.
    /// </summary>
    public static Blob FromBase64(string base64)
    {
        // Unlike TryFromBase64, invalid text throws FormatException and null throws
        // ArgumentNullException. The array converts implicitly to a Blob.
        return Convert.FromBase64String(base64);
    }

    /// <summary>
    /// Converte la sequenza <paramref name="blobString"/> nel <see cref="Blob"/> desiderato.
    /// </summary>
    /// <param name="blobString">La sequenza di caratteri che rappresenta il <see cref="Blob"/> desiderato.</param>
    /// <param name="representation">La rappresentazione del <see cref="Blob"/>.</param>
    /// <returns>Il <see cref="Blob"/> di <paramref name="blobString"/>.</returns>
    /// <exception cref="FormatException">Lanciato se l'analisi del <see cref="Blob"/> non è andata a buon fine.</exception>
    /// <exception cref="ArgumentException">Lanciato se la rappresentazione specificificata non è supportata.</exception>
    public static Blob Parse(ReadOnlySpan<char> blobString, BlobRepresentation representation)
    {
        // An unsupported representation throws ArgumentException from TryParse before any
        // FormatException.
        return TryParse(blobString, representation, out var blob) ? blob : throw new FormatException("Specificata una stringa binaria non supportata.");
    }
    /// <summary>
    /// Converte la sequenza <paramref name="blobString"/> nel <see cref="Blob"/> desiderato.
    /// </summary>
    /// <param name="blobString">La sequenza di caratteri che rappresenta il <see cref="Blob"/> desiderato.</param>
    /// <returns>Il <see cref="Blob"/> di <paramref name="blobString"/>.</returns>
    /// <exception cref="FormatException">Lanciato se l'analisi del <see cref="Blob"/> non è andata a buon fine.</exception>
    /// <exception cref="ArgumentException">Lanciato se la rappresentazione specificificata non è supportata.</exception>
    public static Blob Parse(ReadOnlySpan<char> blobString)
    {
        // Guesses hex first and then Base64, with the ambiguity described on TryParse.
        return TryParse(blobString, out var blob) ? blob : throw new FormatException("Specificata una stringa binaria non supportata.");
    }

    /// <summary>
    /// Prova a convertire una sequenza di caratteri in formato <paramref name="representation"/> in un <see cref="Blob"/>.
    /// </summary>
    /// <param name="blobString">La stringa di caratteri da convertire.</param>
    /// <param name="representation"><see cref="BlobRepresentation"/> che indica il formato della rappresentazione in entrata.</param>
    /// <param name="blob"><see cref="Blob"/> in cui scrivere il risultato della conversione, se essa ha successo.</param>
    /// <returns><see langword="true"/> se la conversione ha successo, <see langword="false"/> altrimenti.</returns>
    /// <exception cref="ArgumentException">Lanciata se l'enumerazione <paramref name="representation"/> non ha un valore supportato.</exception>
    public static bool TryParse(ReadOnlySpan<char> blobString, BlobRepresentation representation, out Blob blob)
    {
        // One hex parser serves both cases because it accepts either letter case. Base64 needs a
        // string, so the span is copied.
        return representation switch
        {
            BlobRepresentation.Base64 => TryFromBase64(blobString.ToString(), out blob),
            BlobRepresentation.LowercaseHexadecimal or BlobRepresentation.UppercaseHexadecimal => TryFromHexString(blobString, out blob),
            _ => throw new ArgumentException("Rappresentazione non supportata.", nameof(representation))
        };
    }
    /// <summary>
    /// Prova a convertire una sequenza di caratteri in un <see cref="Blob"/> indovinandone la rappresentazione.
    /// </summary>
    /// <param name="blobString">La stringa di caratteri da convertire.</param>
    /// <param name="blob"><see cref="Blob"/> in cui scrivere il risultato della conversione, se essa ha successo.</param>
    /// <returns><see langword="true"/> se la conversione è andata a buon fine, <see langword="false"/> altrimenti.</returns>
    /// <remarks>Le rappresentazioni tentate nell'ordine sono; hexadecimale, Base64. Questo metodo potrebbe potenzialmente convertire stringhe che solo al momento
    /// della conversione si rivelano composte da caratteri che <see cref="byte"/> può convertire, rendendo l'operazione non ripetibile con successo in futuro.
    /// Ad esempio, la stringa casuale <c>ODZ</c> è una validissima rappresentazione hexadecimale, ma non lo è più se aggiunta una aggiuntiva <c>A</c>.</remarks>
    public static bool TryParse(ReadOnlySpan<char> blobString, out Blob blob)
    {
        // Hex is tried first, so text valid in both forms decodes as hex: "abcd" gives 2 bytes,
        // not the 3 that Base64 would give. An empty string succeeds as hex.
        return TryFromHexString(blobString, out blob) || TryFromBase64(blobString.ToString(), out blob);
    }

    /// <summary>
    /// Converte una sequenza di caratteri in formato <paramref name="representation"/> in un <see cref="Blob"/>.
    /// </summary>
    /// <param name="blobString">La stringa di caratteri da convertire.</param>
    /// <param name="representation"><see cref="BlobRepresentation"/> che indica il formato della rappresentazione in entrata.</param>
    /// <param name="blob"><see cref="Blob"/> in cui scrivere il risultato della conversione, se essa ha successo.</param>
    /// <returns><see langword="true"/> se la conversione ha successo, <see langword="false"/> altrimenti.</returns>
    /// <exception cref="ArgumentException">Lanciata se l'enumerazione <paramref name="representation"/> non ha un valore supportato.</exception>
    public static bool TryParse(string blobString, BlobRepresentation representation, out Blob blob) => TryParse(blobString.AsSpan(), representation, out blob);
    /// <summary>
    /// Converte una sequenza di caratteri in un <see cref="Blob"/> indovinandone la rappresentazione.
    /// </summary>
    /// <param name="blobString">La stringa di caratteri da convertire.</param>
    /// <param name="blob"><see cref="Blob"/> in cui scrivere il risultato della conversione, se essa ha successo.</param>
    /// <returns><see langword="true"/> se la conversione è andata a buon fine, <see langword="false"/> altrimenti.</returns>
    /// <remarks>Le rappresentazioni tentate nell'ordine sono; hexadecimale, Base64. Questo metodo potrebbe potenzialmente convertire stringhe che solo al momento
    /// della conversione si rivelano composte da caratteri che <see cref="byte"/> può convertire, rendendo l'operazione non ripetibile con successo in futuro.
    /// Ad esempio, la stringa casuale <c>ODZ</c> è una validissima rappresentazione hexadecimale, ma non lo è più se aggiunta una aggiuntiva <c>A</c>.</remarks>
    public static bool TryParse(string blobString, out Blob blob) => TryParse(blobString.AsSpan(), out blob);

    /// <summary>
    /// Converte la sequenza <paramref name="blobString"/> nel <see cref="Blob"/> desiderato.
    /// </summary>
    /// <param name="blobString">La sequenza di caratteri che rappresenta il <see cref="Blob"/> desiderato.</param>
    /// <param name="representation">La rappresentazione del <see cref="Blob"/>.</param>
    /// <returns>Il <see cref="Blob"/> di <paramref name="blobString"/>.</returns>
    /// <exception cref="FormatException">Lanciato se l'analisi del <see cref="Blob"/> non è andata a buon fine.</exception>
    /// <exception cref="ArgumentException">Lanciato se la rappresentazione specificificata non è supportata.</exception>
    public static Blob Parse(string blobString, BlobRepresentation representation) => Parse(blobString.AsSpan(), representation);
    /// <summary>
    /// Converte la sequenza <paramref name="blobString"/> nel <see cref="Blob"/> desiderato.
    /// </summary>
    /// <param name="blobString">La sequenza di caratteri che rappresenta il <see cref="Blob"/> desiderato.</param>
    /// <returns>Il <see cref="Blob"/> di <paramref name="blobString"/>.</returns>
    /// <exception cref="FormatException">Lanciato se l'analisi del <see cref="Blob"/> non è andata a buon fine.</exception>
    /// <exception cref="ArgumentException">Lanciato se la rappresentazione specificificata non è supportata.</exception>
    /// <remarks>Questo metodo indovina in modo automatico la rappresentazione</remarks>
    public static Blob Parse(string blobString) => Parse(blobString.AsSpan());

    /// <summary>
    /// Converte la <see cref="Blob"/> in una stringa nella rappresentazione indicata.
    /// </summary>
    /// <param name="representation">La rappresentazione desiderata.</param>
    /// <returns>La stringa in formato <paramref name="representation"/> che rappresenta il Blob.</returns>
    /// <exception cref="ArgumentException">Rappresentazione non supportata.</exception>
    public string ToString(BlobRepresentation representation) => representation switch
    {
        BlobRepresentation.Base64 => ToBase64(),
        BlobRepresentation.UppercaseHexadecimal => ToHexString().ToString(),
        BlobRepresentation.LowercaseHexadecimal => ToHexString(preferLowercase: true).ToString(),
        _ => throw new ArgumentException("Rappresentazione non supportata", nameof(representation))
    };

    #region Interfacce
    /// <summary>
    /// Restituisce un'enumeratore su questo Blob.
    /// </summary>
    public IEnumerator<byte> GetEnumerator() => Data.GetEnumerator();

    /// <summary>
    /// Restituisce un'enumeratore su questo Blob a tempo di esecuzione.
    /// </summary>
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => Data.GetEnumerator();

    /// <summary>
    /// Conta il numero di elementi nel Blob.
    /// </summary>
    public int Count => Data.Count;

    /// <summary>
    /// Restituisce l'indice desiderato all'interno del Blob. Se l'indice non è valido ciò restituisce un'eccezione.
    /// </summary>
    /// <param name="index">Indice da cui prendere il valore</param>
    /// <returns>Il valore desiderato</returns>
    /// <exception cref="IndexOutOfRangeException">Indice fuori dai limiti del Blob.</exception>
    public byte this[int index] => Data[index];

    #endregion

    #region Implementazione
    /// <summary>
    /// Non-hex characters map to 255, and anything above 0x0f means failure. val still receives 255
    /// when false is returned.
    /// </summary>
    internal static bool TryParseHexDigit(char chr, out byte val)
    {
        byte returned = chr switch
        {
            >= '0' and <= '9' => (byte)(chr - '0'),
            >= 'a' and <= 'f' => (byte)(10 + chr - 'a'),
            >= 'A' and <= 'F' => (byte)(10 + chr - 'A'),
            _ => 255,
        };
        val = returned;
        return val <= 0x0f;
    }
    #endregion

    /// <summary>
    /// Restituisce <see langword="true"/> se l'enumerabile <paramref name="other"/> ha gli stessi byte di questo Blob, nello stesso ordine, e della stessa lunghezza di essa.
    /// </summary>
    /// <param name="other">Enumerabile da cui trarre il confronto.</param>
    /// <returns><see langword="true"/> se gli elementi di <see paramref="other"/> corrispondono con quelle del Blob.</returns>
    public bool Equals(IEnumerable<byte>? other) => other is not null && Data.SequenceEqual(other);

    /// <summary>
    /// Restituisce <see langword="true"/> se l'altra <see cref="Blob"/> ha lo stesso contenuto di questo Blob.
    /// </summary>
    public bool Equals(Blob other) => Equals((IEnumerable<byte>)other);

    /// <summary>
    /// Restituisce <see langword="true"/> se l'altro oggetto ha lo stesso contenuto di questo Blob.
    /// </summary>
    public override bool Equals(object? obj) => obj is IEnumerable<byte> other && Equals(other);

    /// <summary>
    /// Restituisce un hash basato sulla sequenza di byte di questo Blob.
    /// </summary>
    public override int GetHashCode()
    {
        // The hash covers the content, to agree with Equals. Equal bytes hash alike whatever the
        // storage, and a default Blob matches an empty one. The cost grows with the length.
        var hash = new HashCode();
        foreach (byte b in Data)
            hash.Add(b);
        return hash.ToHashCode();
    }

    /// <summary>
    /// Restituisce un valore che indica se i due <see cref="Blob"/> sono uguali o diversi.
    /// </summary>
    public static bool operator ==(Blob left, Blob right) => left.Equals(right);

    /// <summary>
    /// Restituisce <see langword="true"/> se il Blob della sinistra NON è uguale a quello di destra. Altrimenti <see langword="false"/>.
    /// </summary>
    public static bool operator !=(Blob left, Blob right) => !(left == right);
}
