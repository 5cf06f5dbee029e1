/*
 * Wraps a language code string so that codes compare case-insensitively under the invariant
 * culture and convert implicitly to and from string. The nested converter reads and writes the
 * value as a plain JSON string.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ALVERO.CalvoVo.Model.Primitives;

[JsonConverter(typeof(IsoCodeJsonConverter))]
public readonly struct IsoCode
{
    /// <summary>
    ///     La notazione ISO "it".
    /// </summary>
    public static readonly IsoCode Italian = "it";
    
    /// <summary>
    ///     La notazione ISO "en".
    /// </summary>
    public static readonly IsoCode English = "en";

    private readonly string _isoCode;
    
    public IsoCode(string isoCode)
    {
        _isoCode = isoCode;
    }

    public override string ToString() => _isoCode;

    /// <summary>
    /// Hashes with the same case-insensitive rule as Equals, so "IT" and "it" fall in the same
    /// dictionary bucket.
    /// </summary>
    public override int GetHashCode() => _isoCode.GetHashCode(StringComparison.InvariantCultureIgnoreCase);

    /// <summary>
    /// Compares the other object's ToString text, so a plain string "EN" also equals English; a
    /// null argument gives false.
    /// </summary>
    public override bool Equals(object? obj) => obj?.ToString()?.Equals(_isoCode, StringComparison.InvariantCultureIgnoreCase) is true;
    
    public static implicit operator IsoCode(string isoCode) => new IsoCode(isoCode);

    public static implicit operator string(IsoCode isoCode) => isoCode._isoCode;

    public static bool operator ==(IsoCode left, IsoCode right) => left.Equals(right);

    public static bool operator !=(IsoCode left, IsoCode right) => !(left == right);
    
    /// <summary>
    ///     Convertitore JSON per <see cref="IsoCode"/>.
    /// </summary>
    internal class IsoCodeJsonConverter : JsonConverter<IsoCode>
    {
        public override IsoCode Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType is not (JsonTokenType.String or JsonTokenType.Null))
            {
                throw new JsonException("Previsto token di tipo stringa.");
            }

            // A JSON null becomes an IsoCode holding an empty string, not a null one.
            return reader.GetString() ?? string.Empty;
        }

        /// <summary>
        /// Writes the wrapped text through the implicit string conversion.
        /// </summary>
        public override void Write(Utf8JsonWriter    writer, IsoCode value,  JsonSerializerOptions options) => writer.WriteStringValue((string) value);
    }
}
