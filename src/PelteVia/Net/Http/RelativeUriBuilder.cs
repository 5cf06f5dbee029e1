using System.Text;
using System.Web;

namespace PelteVia.Net.Http;

/// <summary>
/// Fornisce via via che viene fatta una richiesta al server un'interfaccia stylish utilizzata
/// per costruire un'<see cref="Uri"/> per la richiesta, operazione che viene fatta tipicamente
/// annettendo un <see cref="HttpClientExtensions"/>.
/// </summary>
public class RelativeUriBuilder
{
	private static readonly char[] Hash = new[] { '#' };
	private static readonly char[] Question = new[] { '?' };

	private static readonly string HashEscape = Uri.HexEscape('#');
	private static readonly string QuestionEscape = Uri.HexEscape('?');

	private readonly UriBuilder? _baseUrl;
	private string? _path;
	private string? _fragment;

	private Uri? _cachedUri;
	private KeyValuePair<string, string>[]? _cachedQuery;

	/// <summary>
	/// Inizializza una nuova istanza di <see cref="RelativeUriBuilder"/>.
	/// </summary>
	public RelativeUriBuilder()
	{
		_path = ".";
		Query = new UriQueryParametersBuilder((string?)null);
	}

	/// <summary>
	/// Inizializza una nuova istanza di <see cref="RelativeUriBuilder"/> clonando il contenuto
	/// di <paramref name="url"/> all'interno del nuovo builder.
	/// </summary>
	public RelativeUriBuilder(Uri url)
	{
		if (url.IsAbsoluteUri)
		{
			_baseUrl = new UriBuilder(url);
			Query = new UriQueryParametersBuilder(url.Query);
			// For absolute URIs the fragment keeps its leading '#' and the path stays escaped,
			// unlike the relative branch that decodes both.
			_fragment = url.Fragment;
			_path = url.AbsolutePath;
			return;
		}

		var pathAndQuery = url.OriginalString.Split(Question, 2);
		// The fragment is looked for after the '?' when a query exists, otherwise in the whole
		// string; "a/b?x=1#top" gives path "a/b", query "x=1", fragment "top".
		var fragment = pathAndQuery.Length > 1 ? pathAndQuery[1].Split(Hash, 2) : url.OriginalString.Split(Hash, 2);
		Query = new UriQueryParametersBuilder(pathAndQuery.Length > 1 ? fragment[0] : string.Empty);
		_fragment = fragment.Length > 1 ? HttpUtility.UrlDecode(fragment[1]) : null;
		_path = Uri.UnescapeDataString(pathAndQuery.Length > 1 ? pathAndQuery[0] : fragment[0]);
	}

	/// <summary>
	/// Inizializza una nuova istanza di <see cref="RelativeUriBuilder"/> a partire
	/// dalla stringa specificata.
	/// </summary>
	public RelativeUriBuilder(string uriString) : this(new Uri(uriString, UriKind.RelativeOrAbsolute)) { }

	/// <summary>
	/// Il percorso dell'<see cref="Uri"/> che verrà utilizzato.
	/// </summary>
	public string Path
	{
		get => _path!;
		set
		{
			_path = value;
			// RESET CACHE
			_cachedUri = null;
		}
	}

	/// <summary>
	/// I parametri di query dell'<see cref="Uri"/> che verrà utilizzato.
	/// </summary>
	public UriQueryParametersBuilder Query { get; }

	public string? Fragment 
	{
		get => _fragment;
		set
		{
			_fragment = value;
			// RESET CACHE
			_cachedUri = null;
		}
	}

	/// <summary>
	/// L'<see cref="Uri"/> di cui questo <see cref="RelativeUriBuilder"/> è il <i>builder</i>.
	/// </summary>
	public Uri Uri => GetOrBuildUri();

	public override string ToString()
	{
		return Uri.ToString();
	}

	private Uri GetOrBuildUri()
	{
		// The cache is reused only when the query items equal those saved at the last build, and a
		// path or fragment setter clears _cachedUri.
		if (_cachedQuery is not null &&
			 _cachedQuery.SequenceEqual(Query) &&
			 _cachedUri is not null)
		{
			return _cachedUri;
		}
		return BuildUri().ToVar(out _cachedUri);
	}

	private Uri BuildUri()
	{
		var builder = new StringBuilder();

		// COSTRUZIONE CON GESTIONE UNICODE E RISERVATI
		builder
			.Append(HttpUtility.UrlPathEncode(_path)
			.Replace("#", HashEscape)
			.Replace("?", QuestionEscape));

		var querystring = Query.ToString();
		if (querystring != null && querystring.Length > 0)
		{
			builder.Append('?');
			builder.Append(querystring);
		}
		var fragment = Fragment;
		if (fragment != null && fragment.Length > 0)
		{
			builder.Append('#');
			builder.Append(HttpUtility.UrlEncode(fragment));
		}
		// A relative result never fills _cachedQuery, so the cache is never hit and the URI is
		// rebuilt on every read.
		if (_baseUrl is null)
		{
			return new Uri(builder.ToString(), UriKind.Relative);
		}

		// The absolute branch assigns the raw Path, Query and Fragment to the UriBuilder, ignoring
		// the string built above.
		_baseUrl.Path = Path;
		_baseUrl.Query = Query.ToString();
		_baseUrl.Fragment = Fragment;
		_cachedQuery = Query.ToArray();

		return _baseUrl.Uri;
	}
}
