using PelteVia;
using System;
using System.Buffers.Text;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace ALVERO.CalvoVo.Model;

/// <summary>
/// Valore univoco che identifica un'immagine originale di un Evo.
/// </summary>
/// <param name="EvoGuid">Guid dell'Evo da cui proviene l'immagine.</param>
/// <param name="MediaName">Nome del file contenente l'immagine all'interno dell'Evo.</param>
/// <param name="LastModifiedUtc">Data e ora dell'ultima modifica memorizzata nell'Evo.</param>
public readonly record struct EvoImageSlug(Guid EvoGuid, string MediaName, DateTimeOffset LastModifiedUtc)
{
    /// <summary>
    /// Data e ora dell'ultima modifica, troncata al millisecondo.
    /// </summary>
    public DateTimeOffset LastModifiedUtc { get; init; } = DateTimeOffset.FromUnixTimeMilliseconds(LastModifiedUtc.ToUnixTimeMilliseconds());

    /// <summary>
    /// Tenta di analizzare uno <see cref="EvoImageSlug"/> da un stringa e restituisce un valore che indica se l'analisi è riuscita.
    /// </summary>
    /// <param name="span">La stringa da analizzare in formato {MediaName}-{EvoGuid}-{Timestamp}, con il Timestamp in esadecimale dei millisecondi di Unix.</param>
    /// <param name="slug">
    /// Contiene il risultato dell'analisi corretta, se riuscita, altrimenti il valore predefinito in caso di errore.
    /// </param>
    /// <returns>
    /// <see langword="true"/> se la stringa è stata analizzata correttamente, altrimenti <see langword="false"/>.
    /// </returns>
    public static bool TryParse(ReadOnlySpan<char> span, out EvoImageSlug slug)
    {
        // Every false return leaves slug as default.
        slug = default;

        // MediaName may itself contain '-': it ends at the first '-' whose following segment
        // parses as a Guid.
        ReadOnlySpan<char> mediaName;
        Guid evoGuid;
        int idx;
        var rest = span;
        do
        {
            // Find the next '-' to separate MediaName from the rest
            if ((rest.IndexOf('-')).ToVar(out idx) < 0)
                return false;

            rest = rest[(idx + 1)..];
            mediaName = span[..(span.Length - rest.Length - 1)];

            // Find the next '-' for the GUID portion
            if ((rest.IndexOf('-')).ToVar(out idx) < 0)
                return false;

            // ToString writes the Guid in "N" form, with no hyphens. A hyphenated Guid would be cut
            // at its first '-' and fail here.
        } while (!Guid.TryParse(rest[..idx], out evoGuid));

        span = rest[(idx + 1)..];

        // Without a further '-', the timestamp runs to the end; anything after a further '-' is
        // ignored.
        if ((span.IndexOf('-')).ToVar(out idx) < 0)
            idx = span.Length;

        // Hex digits with no "0x" prefix, as ToString writes them: 1700000000000 ms is
        // "18bcfe56800".
        if (!long.TryParse(span[..idx], NumberStyles.AllowHexSpecifier, null, out var unixTs))
            return false;

        // Goes through the primary constructor, which truncates the timestamp to milliseconds, so
        // a slug parsed from ToString equals the original.
        slug = new(evoGuid, mediaName.ToString(), DateTimeOffset.FromUnixTimeMilliseconds(unixTs));

        return true;
    }

    /// <summary>
    /// Restituisce se questo <see cref="EvoImageSlug"/> corrisponde all'altro,
    /// e con quale criterio.
    /// </summary>
    /// <param name="other">L'altro slug con cui confrontare.</param>
    public EvoImageSlugEquality Matches(EvoImageSlug other)
    {
        // Timestamps compare after millisecond truncation, so sub-millisecond differences from the
        // source never break the match.
        if (EvoGuid == other.EvoGuid && MediaName == other.MediaName && LastModifiedUtc == other.LastModifiedUtc)
            return EvoImageSlugEquality.SameOriginFileAndTimestamp;

        if (EvoGuid == other.EvoGuid && MediaName == other.MediaName)
            return EvoImageSlugEquality.SameOriginAndFile;

        if (EvoGuid == other.EvoGuid)
            return EvoImageSlugEquality.SameOrigin;

        return EvoImageSlugEquality.NotEqual;
    }

    /// <summary>
    /// Controlla se lo slug passato rappresenta lo stesso file dell'Evo corrente.
    /// </summary>
    /// <param name="other">L'altro slug con cui confrontare.</param>
    public bool Equals(EvoImageSlug? other)
        => other.HasValue && Matches(other.Value) is EvoImageSlugEquality.SameOriginFileAndTimestamp;

    /// <summary>
    /// Restituisce lo slug in formato {MediaName}-{EvoGuid}-{Timestamp}, con il Timestamp in esadecimale dei millisecondi di Unix.
    /// </summary>
    public override string ToString()
        => $"{MediaName}-{EvoGuid:N}-{LastModifiedUtc.ToUnixTimeMilliseconds():x}";
}
