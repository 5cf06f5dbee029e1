/*
 * Wraps one INI entry value as a raw object (text, a boxed primitive, a Blob, a DateTime or a
 * Guid) plus optional formatting options. Values come in through the typed constructors or
 * implicit conversions. ToString writes them out by type and routes text-like output through
 * EnsureEncoding, which may turn it into a JSON string literal tagged with a trailing 'j';
 * DecodeString reverses that when reading. The As* properties read the value back as a given type:
 * stored non-string IConvertible values are converted directly, anything else is parsed from its
 * text, and a failed parse gives null.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;


namespace PelteVia.Formats.Ini;


[ DebuggerDisplay( "{ToString()}" ) ]
public readonly struct IniValue
{
    /// <summary>
    /// Holds the value as given, except that a DateTimeOffset is stored as its UTC DateTime and a
    /// byte[] arrives wrapped in a Blob. It is null for default(IniValue) or a null string, which
    /// ToString renders as empty text.
    /// </summary>
    internal readonly object RawValue;

    /// <summary>
    /// May be null; conversions and the parameterless ToString then fall back to
    /// IniFileOptions.Default through OptionsOrDefault.
    /// </summary>
    public IniFileOptions Options { get; }
    

    public IniValue( string value, IniFileOptions options = null )
    {
        this.RawValue = value;
        this.Options = options;
    }
    public IniValue( char value, IniFileOptions options = null )
    {
        this.RawValue = value;
        this.Options = options;
    }
    public IniValue( bool value, IniFileOptions options = null )
    {
        this.RawValue = value;
        this.Options = options;
    }
    public IniValue( byte value, IniFileOptions options = null )
    {
        this.RawValue = value;
        this.Options = options;
    }
    public IniValue( sbyte value, IniFileOptions options = null )
    {
        this.RawValue = value;
        this.Options = options;
    }
    public IniValue( short value, IniFileOptions options = null )
    {
        this.RawValue = value;
        this.Options = options;
    }
    public IniValue( ushort value, IniFileOptions options = null )
    {
        this.RawValue = value;
        this.Options = options;
    }
    public IniValue( int value, IniFileOptions options = null )
    {
        this.RawValue = value;
        this.Options = options;
    }
    public IniValue( uint value, IniFileOptions options = null )
    {
        this.RawValue = value;
        this.Options = options;
    }
    public IniValue( long value, IniFileOptions options = null )
    {
        this.RawValue = value;
        this.Options = options;
    }
    public IniValue( ulong value, IniFileOptions options = null )
    {
        this.RawValue = value;
        this.Options = options;
    }
    public IniValue( float value, IniFileOptions options = null )
    {
        this.RawValue = value;
        this.Options = options;
    }
    public IniValue( double value, IniFileOptions options = null )
    {
        this.RawValue = value;
        this.Options = options;
    }
    public IniValue( decimal value, IniFileOptions options = null )
    {
        this.RawValue = value;
        this.Options = options;
    }
    public IniValue( Blob value, IniFileOptions options = null )
    {
        this.RawValue = value;
        this.Options = options;
    }
    public IniValue( DateTime value, IniFileOptions options = null )
    {
        this.RawValue = value;
        this.Options = options;
    }
    public IniValue( DateTimeOffset value, IniFileOptions options = null )
    {
        // Only the UTC instant is kept, so the offset is lost and later formatting sees a DateTime
        // whose Kind is Utc.
        this.RawValue = value.UtcDateTime;
        this.Options = options;
    }
    public IniValue( Guid value, IniFileOptions options = null )
    {
        this.RawValue = value;
        this.Options = options;
    }
    

    /// <summary>
    /// Uses the stored string as is, or the type's own ToString() otherwise, so it applies neither
    /// the options nor the escaping of ToString(options); every TryParse fallback below reads this
    /// text.
    /// </summary>
    public string AsString => this.RawValue as string ?? this.RawValue?.ToString() ?? string.Empty;

    /// <summary>
    /// Cases are tried in order: a stored bool, then bool.TryParse (case-insensitive
    /// "true"/"false"), then integer and floating parses with current-culture defaults where any
    /// non-zero number is true. For example "300" fails the sbyte parse but parses as long 300,
    /// giving true, and "1e3" fails both integer parses and reaches the double parse as 1000. Text
    /// matching none of them gives null.
    /// </summary>
    public bool? AsBoolean => RawValue switch
    {
        bool value => value,
        _ when bool.TryParse( this.AsString, out var parseResult ) => parseResult,
        _ when sbyte.TryParse( this.AsString, out var parseResult ) => parseResult != 0,
        _ when long.TryParse( this.AsString, out var parseResult ) => parseResult != 0,
        _ when double.TryParse( this.AsString, out var parseResult ) => parseResult != 0,
        _ => null
    };

    /// <summary>
    /// A stored number is converted as a character code, so int 65 gives 'A'; text must be exactly
    /// one character for char.TryParse to succeed.
    /// </summary>
    public     char? AsChar   => TryAsConvertible() is { } convertible ?    convertible.ToChar(   this.OptionsOrDefault.FormatProvider ) : char.TryParse(                                                       this.AsString                                    , out var parseResult ) ? parseResult : default( char? );
    /// <summary>
    /// Stored non-string values go through IConvertible and can throw instead of returning null,
    /// for example OverflowException when int 300 is read as a byte, or InvalidCastException for a
    /// DateTime; text is parsed with the options' NumberStyles and FormatProvider and gives null
    /// when it does not fit.
    /// </summary>
    public     byte? AsByte   => TryAsConvertible() is { } convertible ?    convertible.ToByte(   this.OptionsOrDefault.FormatProvider ) : byte.TryParse(    this.AsString,   this.OptionsOrDefault.NumberStyles, this.OptionsOrDefault.FormatProvider, out var parseResult ) ? parseResult : default( byte? );
    public   sbyte? AsSByte  => TryAsConvertible() is { } convertible ?   convertible.ToSByte(   this.OptionsOrDefault.FormatProvider ) : sbyte.TryParse(   this.AsString,   this.OptionsOrDefault.NumberStyles, this.OptionsOrDefault.FormatProvider, out var parseResult ) ? parseResult : default( sbyte? );
    public   short? AsInt16  => TryAsConvertible() is { } convertible ?   convertible.ToInt16(   this.OptionsOrDefault.FormatProvider ) : short.TryParse(   this.AsString,   this.OptionsOrDefault.NumberStyles, this.OptionsOrDefault.FormatProvider, out var parseResult ) ? parseResult : default( short? );
    /// <summary>
    /// A stored double is rounded half to even by IConvertible, so 2.5 gives 2 and 3.5 gives 4.
    /// </summary>
    public     int? AsInt32  => TryAsConvertible() is { } convertible ?   convertible.ToInt32(   this.OptionsOrDefault.FormatProvider ) : int.TryParse(     this.AsString,   this.OptionsOrDefault.NumberStyles, this.OptionsOrDefault.FormatProvider, out var parseResult ) ? parseResult : default( int? );
    public    long? AsInt64  => TryAsConvertible() is { } convertible ?   convertible.ToInt64(   this.OptionsOrDefault.FormatProvider ) : long.TryParse(    this.AsString,   this.OptionsOrDefault.NumberStyles, this.OptionsOrDefault.FormatProvider, out var parseResult ) ? parseResult : default( long? );
    public  ushort? AsUInt16 => TryAsConvertible() is { } convertible ? convertible.ToUInt16(  this.OptionsOrDefault.FormatProvider ) : ushort.TryParse(  this.AsString,   this.OptionsOrDefault.NumberStyles, this.OptionsOrDefault.FormatProvider, out var parseResult ) ? parseResult : default( ushort? );
    public    uint? AsUInt32 => TryAsConvertible() is { } convertible ? convertible.ToUInt32(  this.OptionsOrDefault.FormatProvider ) : uint.TryParse(    this.AsString,   this.OptionsOrDefault.NumberStyles, this.OptionsOrDefault.FormatProvider, out var parseResult ) ? parseResult : default( uint? );
    public   ulong? AsUInt64 => TryAsConvertible() is { } convertible ? convertible.ToUInt64(  this.OptionsOrDefault.FormatProvider ) : ulong.TryParse(   this.AsString,   this.OptionsOrDefault.NumberStyles, this.OptionsOrDefault.FormatProvider, out var parseResult ) ? parseResult : default( ulong? );
    public   float? AsSingle => TryAsConvertible() is { } convertible ? convertible.ToSingle(  this.OptionsOrDefault.FormatProvider ) : float.TryParse(   this.AsString,   this.OptionsOrDefault.NumberStyles, this.OptionsOrDefault.FormatProvider, out var parseResult ) ? parseResult : default( float? );
    public  double? AsDouble => TryAsConvertible() is { } convertible ? convertible.ToDouble(  this.OptionsOrDefault.FormatProvider ) : double.TryParse(  this.AsString,   this.OptionsOrDefault.NumberStyles, this.OptionsOrDefault.FormatProvider, out var parseResult ) ? parseResult : default( double? );
    public decimal? AsDecimal => TryAsConvertible() is { } convertible ? convertible.ToDecimal( this.OptionsOrDefault.FormatProvider ) : decimal.TryParse( this.AsString,   this.OptionsOrDefault.NumberStyles, this.OptionsOrDefault.FormatProvider, out var parseResult ) ? parseResult : default( decimal? );

    /// <summary>
    /// Text is parsed with the options' FormatProvider and DateTimeOptions; a stored number is not
    /// read as a Unix time, since its IConvertible.ToDateTime throws InvalidCastException.
    /// </summary>
    public DateTime? AsDateTime => TryAsConvertible() is { } convertible ? convertible.ToDateTime( this.OptionsOrDefault.FormatProvider ) : DateTime.TryParse( this.AsString, this.OptionsOrDefault.FormatProvider, this.OptionsOrDefault.DateTimeOptions, out var parseResult ) ? parseResult : default( DateTime? );

    /// <summary>
    /// A raw value that enumerates bytes is copied into a new Blob; anything else is parsed from
    /// its text by Blob.TryParse, with null on failure.
    /// </summary>
    public    Blob? AsBlob => RawValue is IEnumerable<byte> enumerable ? new Blob( enumerable ) : Blob.TryParse( this.AsString, out var parseResult ) ? parseResult : default( Blob? );
    /// <summary>
    /// Guid is not IConvertible, so it gets its own match: a stored Guid is returned directly and
    /// text goes through Guid.TryParse.
    /// </summary>
    public    Guid? AsGuid => RawValue switch
    {
        Guid value => value,
        _ when Guid.TryParse( this.AsString, out var parseResult ) => parseResult,
        _ => null
    };
    

    /// <summary>
    /// Each implicit conversion leaves Options null, so such values format with
    /// IniFileOptions.Default unless ToString is given options.
    /// </summary>
    public static implicit operator IniValue( string          value ) => new( value, options: null );
    public static implicit operator IniValue( char            value ) => new( value, options: null );
    public static implicit operator IniValue( bool            value ) => new( value, options: null );
    public static implicit operator IniValue( byte            value ) => new( value, options: null );
    public static implicit operator IniValue( sbyte           value ) => new( value, options: null );
    public static implicit operator IniValue( short           value ) => new( value, options: null );
    public static implicit operator IniValue( ushort          value ) => new( value, options: null );
    public static implicit operator IniValue( int             value ) => new( value, options: null );
    public static implicit operator IniValue( uint            value ) => new( value, options: null );
    public static implicit operator IniValue( long            value ) => new( value, options: null );
    public static implicit operator IniValue( ulong           value ) => new( value, options: null );
    public static implicit operator IniValue( float           value ) => new( value, options: null );
    public static implicit operator IniValue( double          value ) => new( value, options: null );
    public static implicit operator IniValue( decimal         value ) => new( value, options: null );
    public static implicit operator IniValue( Blob            value ) => new( value, options: null );
    public static implicit operator IniValue( byte[]          value ) => new( new Blob( value ), options: null );
    public static implicit operator IniValue( DateTime        value ) => new( value, options: null );
    public static implicit operator IniValue( DateTimeOffset  value ) => new( value, options: null );
    public static implicit operator IniValue( Guid            value ) => new( value, options: null );


    /// <summary>
    /// Compares only RawValue with object.Equals and ignores Options, so the stored type matters:
    /// int 1 and long 1, or int 1 and the string "1", are not equal. Two null raw values are equal.
    /// </summary>
    public bool Equals( IniValue other ) => this.RawValue?.Equals( other.RawValue ) ?? other.RawValue is null;
    /// <summary>
    /// Null hashes to 0, matching Equals treating two null values as equal.
    /// </summary>
    public override int GetHashCode() => this.RawValue?.GetHashCode() ?? 0;

    /// <summary>
    /// Strings also implement IConvertible but are excluded so text takes the TryParse path in the
    /// As* properties, which returns null on bad input rather than throwing.
    /// </summary>
    private IConvertible? TryAsConvertible()
    {
        if( this.RawValue is string ) return null;

        return this.RawValue as IConvertible;
    }
    private IniFileOptions OptionsOrDefault => this.Options ?? IniFileOptions.Default;

    /// <summary>
    /// Turns raw file text back into a string. In Unescaped mode the text is returned untouched;
    /// otherwise text that IsEscapedString recognises is decoded as a JSON string literal, so
    /// "a\tb"j yields a, a tab, then b. Invalid JSON inside the quotes makes JsonSerializer throw
    /// JsonException.
    /// </summary>
    internal static string DecodeString( ReadOnlySpan<char> rawValue, IniFileOptions options )
    {
        if( options.StringEscaping == IniStringEscapingMode.Unescaped ) return rawValue.ToString();

        if( !IsEscapedString( ref rawValue ) ) return rawValue.ToString();

        var decoded = JsonSerializer.Deserialize<string>( rawValue );
        return decoded ?? string.Empty;
    }
    /// <summary>
    /// Passed options win over the stored ones, which win over IniFileOptions.Default. Strings and
    /// chars fall to the last arm and, like Blobs, Guids and the ISO and RFC date forms, pass
    /// through EnsureEncoding; numbers, booleans and the Pascal and Unix date forms are written
    /// without it.
    /// </summary>
    public string ToString( IniFileOptions options )
    {
        options ??= this.OptionsOrDefault;

        // Only the Literal BooleanFormat writes true/false; any other gives 1/0. For the Unix
        // forms, new DateTimeOffset(value) takes the local offset for Local and Unspecified kinds,
        // so only UTC values map directly: 1970-01-01 00:00:10 UTC gives "10" in seconds and
        // "10000" in milliseconds. An unknown DateTimeFormat throws NotSupportedException.
        return this.RawValue switch
        {
            null                                 => string.Empty,
            bool value                           => options.BooleanFormat  == IniBoolRepresentation.Literal ? value ? "true" : "false" : value     ? "1" : "0",
            sbyte value                          => value.ToString( options.FormatProvider ),
            byte value                           => value.ToString( options.FormatProvider ),
            short value                          => value.ToString( options.FormatProvider ),
            ushort value                         => value.ToString( options.FormatProvider ),
            int value                            => value.ToString( options.FormatProvider ),
            uint value                           => value.ToString( options.FormatProvider ),
            long value                           => value.ToString( options.FormatProvider ),
            ulong value                          => value.ToString( options.FormatProvider ),
            float value                          => value.ToString( options.FormatProvider ),
            double value                         => value.ToString( options.FormatProvider ),
            decimal value                        => value.ToString( options.FormatProvider ),
            Blob blob                            => EnsureEncoding( blob.ToString( options.BinaryDataFormat ), options ),
            DateTime value                       => options.DateTimeFormat switch
            {
                IniDateTimeRepresentation.Iso8601                => EnsureEncoding( value.ToString( "O", options.FormatProvider ), options ),
                IniDateTimeRepresentation.Rfc1123                => EnsureEncoding( value.ToUniversalTime().ToString( "R", options.FormatProvider ), options ),
                IniDateTimeRepresentation.PascalDateTimeString   => value.ToString( "G", options.FormatProvider ),
                IniDateTimeRepresentation.PascalDateTimeUtcString=> value.ToUniversalTime().ToString( "G", options.FormatProvider ),
                IniDateTimeRepresentation.UnixMilliseconds       => ( new DateTimeOffset( value ) ).ToUnixTimeMilliseconds().ToString( options.FormatProvider ),
                IniDateTimeRepresentation.UnixSeconds            => ( new DateTimeOffset( value ) ).ToUnixTimeSeconds().ToString( options.FormatProvider ),
                _                                                => throw new NotSupportedException()
            },
            Guid guid                            => EnsureEncoding( guid.ToString( "D", options.FormatProvider ), options ),
            _                                    => EnsureEncoding( this.RawValue.ToString() ?? string.Empty, options )
        };
    }
    /// <summary>
    /// Uses the value's own options or the defaults, so the debugger display matches
    /// ToString(options) for those options.
    /// </summary>
    public override string ToString() => this.ToString( this.OptionsOrDefault );

    /// <summary>
    /// True for text of at least two characters that starts and ends with a double quote;
    /// EnsureEncoding escapes such text because DecodeString would otherwise read it back as a JSON
    /// literal and lose the quotes.
    /// </summary>
    private static bool IsDoubleQuoted( ReadOnlySpan<char> value ) => value is
    [
        '"',
        ..,
        '"',
    ];
    /// <summary>
    /// Accepts either "..." or "..."j. The else binds to the inner if, so only the "..."j form
    /// reaches the branch that trims the 'j' from the caller's span before returning true; text
    /// like "aj is rejected, and a lone quote matches neither pattern, since both need at least two
    /// characters.
    /// </summary>
    private static bool IsEscapedString( ref ReadOnlySpan<char> value )
    {
        if( value is not
        [
            '"',
            ..,
            '"'
        ] ) if( value is not
        [
            '"',
            ..,
            'j'
        ] || !value.EndsWith( "\"j".AsSpan() ) ) return false;

        else
        {
            value = value[..^1];
            return true;
        }

        return true;
    }

    /// <summary>
    /// Decides whether written text becomes a JSON literal with a trailing 'j'. UseJsonEncoding
    /// always does so. Unescaped writes text as is but throws NotSupportedException on control
    /// characters or characters above 0xFF. Ansi throws on characters above 0xFF; Ansi and Auto
    /// then escape double-quoted text or text with control characters, and Auto also escapes
    /// characters above 0xFF. Under Auto, abc stays abc while text with a newline becomes a JSON
    /// literal plus 'j'. Any other mode throws.
    /// </summary>
    private string EnsureEncoding( string value, IniFileOptions options )
    {
        return options.StringEscaping switch
        {
            IniStringEscapingMode.UseJsonEncoding                                                                                                                       => JsonSerializer.Serialize( value ) + 'j',
            IniStringEscapingMode.Unescaped when value.Any( c => char.IsControl( c ) || c > 0xff )                                                               => throw new NotSupportedException( $"La stringa {JsonSerializer.Serialize( value )} non può essere codificata con {nameof( options.StringEscaping )} = {options.StringEscaping:G}" ),
            IniStringEscapingMode.Unescaped                                                                                                                      => value,
            IniStringEscapingMode.Ansi when value.Any( c => c > 0xff )                                                                                           => throw new NotSupportedException( $"La stringa {JsonSerializer.Serialize( value )} non può essere codificata con {nameof( options.StringEscaping )} = {options.StringEscaping:G}" ),
            IniStringEscapingMode.Ansi or IniStringEscapingMode.Auto when IsDoubleQuoted( value.AsSpan() ) || value.Any( char.IsControl ) || value.Any( c => c > 0xff ) => JsonSerializer.Serialize( value ) + 'j',
            IniStringEscapingMode.Ansi or IniStringEscapingMode.Auto                                                                                             => value,
            _                                                                                                                                                    => throw new NotSupportedException( $"La stringa {JsonSerializer.Serialize( value )} non può essere codificata con {nameof( options.StringEscaping )} = {options.StringEscaping:G}" ),
        };
    }
}
