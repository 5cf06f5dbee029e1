using System;
using System.Data.Common;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace PelteVia.Data.Firebird;

/// <summary>
/// Tipo di identificatore Firebird.
/// </summary>
public enum FbIdentifierType
{
	/// <summary>
	/// Rappresenta un identificatore regolare, valido per convenzione di Firebird
	/// </summary>
	Plain = 0,
	/// <summary>
	/// Rappresenta un identificatore quotato (che potrebbe essere non valido o meno in termini di
	/// regole convenzionali)
	/// </summary>
	Quoted = 1,
	/// <summary>
	/// Rappresenta un identificatore quotato ed esplicitamente reso "case-insensitive" con la
	/// forzatura a caratteri al maiuscolo
	/// </summary>
	QuotedUppercase = 2
}

/// <summary>
/// Rappresenta un identificatore di database Firebird.
/// </summary>
[DebuggerDisplay( "{ToString()}" )]
public readonly struct FbIdentifier : IEquatable<FbIdentifier>, IDbIdentifier, IEquatable<string>, IEquatable<IDbIdentifier>
{
	/// <summary>
	/// Tipo di identificatore.
	/// </summary>
	public FbIdentifierType Type { get; }

	/// <summary>
	/// Versione serializzata dell'identificatore.
	/// </summary>
	public string AsString { get; }

	/// <summary>
	/// Identificatore non serializzato.
	/// </summary>
	public string Identifier { get; }

	/// <summary>
	/// Inizializza un nuovo <see cref="FbIdentifier"/>.
	/// </summary>
	/// <param name="identifier"></param>
	/// <param name="type"></param>
	/// <exception cref="ArgumentNullException"></exception>
	/// <exception cref="ArgumentOutOfRangeException"></exception>
	/// <exception cref="ArgumentException"></exception>
	public FbIdentifier( string identifier, FbIdentifierType type )
	{
		// Null, empty and whitespace-only names are all rejected with ArgumentNullException, not
		// ArgumentException.
		if ( string.IsNullOrWhiteSpace( identifier ) )
		{
			// Whitespace-only input also throws ArgumentNullException.
			throw new ArgumentNullException( nameof( identifier ) );
		}

		// The raw input is kept as given. Only AsString is normalised and quoted.
		Identifier = identifier;
		// Type records the requested form even when AsString differs in case from Identifier.
		Type = type;
		// Plain throws if the name breaks the plain rules. The quoted forms accept any non-blank
		// name. For example, Plain gives my_tab → MY_TAB, and Quoted gives a"b → "a""b".
		AsString = type switch
		{
			FbIdentifierType.Plain =>
				TryEncodePlain( identifier) ??
				throw new ArgumentException( $"Identificatore {type} non valido per Firebird: {identifier}" ),
			FbIdentifierType.Quoted =>
				EncodeQuoted( identifier, false ),
			FbIdentifierType.QuotedUppercase =>
				EncodeQuoted( identifier, true ),
			_ =>
				throw new ArgumentOutOfRangeException( nameof(type), type, null )
		};
	}

	/// <summary>
	/// Inizializza un nuovo <see cref="FbIdentifier"/>.
	/// </summary>
	/// <param name="identifier"></param>
	/// <exception cref="ArgumentNullException"></exception>
	public FbIdentifier( string identifier )
	{
		// The same blank check applies as in the typed constructor.
		if ( string.IsNullOrWhiteSpace( identifier ) )
		{
			throw new ArgumentNullException( nameof( identifier ) );
		}

		// Identifier keeps the caller's casing.
		Identifier = identifier;
		// A plain encoding is tried first. null means the name must be quoted.
		var plain = TryEncodePlain( identifier );
		// The fallback is QuotedUppercase, not Quoted, so names that are not plain are still
		// uppercased.
		Type = plain != null ?
			FbIdentifierType.Plain :
			FbIdentifierType.QuotedUppercase;
		// For example, "my-col" is not plain, because of the hyphen, and so becomes "MY-COL" with
		// quotes.
		AsString = plain ?? EncodeQuoted( identifier, caseInsensitive: true );
	}

	/// <inheritdoc />
	public override string ToString() => string.IsNullOrWhiteSpace( AsString ) ? throw new NullReferenceException( "Valore FbIdentifier non inizializzato." ) : AsString;

	/// <inheritdoc />
	public bool Validate() => !string.IsNullOrWhiteSpace( AsString );

	/// <inheritdoc />
	public override int GetHashCode() => AsString.GetHashCode();

	/// <summary>
	/// Controlla se l'oggetto corrente è uguale ad un altro oggetto dello stesso tipo <see cref="FbIdentifier"/>.
	/// </summary>
	/// <param name="other"></param>
	/// <returns></returns>
	public bool Equals( FbIdentifier other ) => this.AsString == other.AsString;

	/// <inheritdoc />
	public bool Equals( IDbIdentifier other ) => this.AsString == other?.AsString;

	/// <inheritdoc />
	public bool Equals( string other ) => this.AsString == other;

	/// <inheritdoc />
	public override bool Equals( object? obj ) => obj is FbIdentifier other ? Equals( other ) :
		obj is IDbIdentifier otherDbIdentifier ? Equals( otherDbIdentifier ) :
		obj is string otherString ? Equals( otherString ) :
		false;

	/// <summary>
	/// Converte implicitamente una semplice stringa in <see cref="FbIdentifier"/>.
	/// </summary>
	/// <param name="identifier"></param>
	/// <returns></returns>
	public static implicit operator FbIdentifier( string identifier ) => new ( identifier );

	/// <summary>
	/// Converte implicitamente un <see cref="FbIdentifier"/> in una semplice stringa.
	/// </summary>
	/// <param name="fbIdentifier"></param>
	/// <returns></returns>
	public static implicit operator string( FbIdentifier fbIdentifier ) => fbIdentifier.AsString;

	/// <summary>
	/// Converte implicitamente un <see cref="FbIdentifier"/> in un <see cref="DbIdentifier"/>
	/// generico.
	/// </summary>
	/// <param name="fbIdentifier"></param>
	/// <returns></returns>
	public static implicit operator DbIdentifier( FbIdentifier fbIdentifier ) => new DbIdentifier( fbIdentifier.Identifier, fbIdentifier.AsString );

	/// <summary>
	/// Codifica identificatore fra virgolette.
	/// </summary>
	/// <param name="identifier"></param>
	/// <param name="caseInsensitive"></param>
	/// <returns></returns>
	private static string EncodeQuoted( string identifier, bool caseInsensitive )
	{
		// Each character is visited once. Embedded quotes are doubled, and the whole name is
		// wrapped in quotes.
		var stringSpan = identifier.AsSpan();
		// The capacity covers the worst case where every character is a quote, plus the two outer
		// quotes.
		var sb = new StringBuilder( identifier.Length * 2 + 2 );
		// This is the opening quote.
		sb.Append( '"' );
		// Quote doubling happens before uppercasing, and the quote character is unaffected by
		// case.
		foreach ( var ch in stringSpan )
		{
			// A doubled quote is how a quote is written inside a quoted name.
			if ( ch == '"' ) // Escape del '"' per identificativi quotati
			{
				// Two quote characters are appended for each quote in the input.
				sb.Append( "\"\"" );
			}
			else
			{
				// Uppercasing uses the invariant culture so the result does not depend on the
				// current culture.
				if ( caseInsensitive )
					sb.Append( char.ToUpperInvariant( ch ) );
				else
					sb.Append( ch );
			}
		}
		// This is the closing quote.
		sb.Append( '"' );
		// The result is always at least two characters longer than the input.
		return sb.ToString();
	}

	/// <summary>
	/// Codifica identificatore senza virgolette e forza il maiuscolo (se fattibile).
	/// </summary>
	/// <param name="identifier"></param>
	/// <returns></returns>
	private static string? TryEncodePlain( string identifier )
	{
		// The name is walked once, and a null return rejects it at the first bad character.
		var stringSpan = identifier.AsSpan();
		// The buffer has the same length as the input, because plain encoding never adds
		// characters.
		var chars = new char[ stringSpan.Length ];

		// Every check runs per character, so any single bad character rejects the whole name.
		for ( var i = 0; i < stringSpan.Length; i++ )
		{
			// Characters are handled as UTF-16 code units.
			var ch = stringSpan[i];
			// Non-ASCII characters rule out the plain form, so ASCII-only letters reach the later
			// IsLetter checks.
			if ( !char.IsAscii( ch ) )
			{
				// A null return makes the single-argument constructor fall back to quoting.
				return null;
			}

			// primo char deve essere lettera
			if ( i == 0 && !char.IsLetter( ch ) )
			{
				// Names starting with a digit, $ or _ must be quoted.
				return null;
			}

			// After the first character, only ASCII letters, digits, $ and _ are allowed.
			if ( !( char.IsLetterOrDigit( ch ) || ch == '$' || ch == '_' ) )
			{
				// Spaces, hyphens and other punctuation force quoting.
				return null;
			}

			// Plain names are stored uppercased. For example, abc$1 becomes ABC$1.
			chars[i] = char.ToUpperInvariant( ch );
		}

		// This is reached only when every character passed, so the result is the fully uppercased
		// input.
		return new string( chars.AsSpan() );
	}
}
