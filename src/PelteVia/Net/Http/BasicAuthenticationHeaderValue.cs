using System.Net.Http.Headers;
using System.Text;
namespace PelteVia.Net.Http;

public class BasicAuthenticationHeaderValue : AuthenticationHeaderValue
{
	/// <summary>Inizializza una nuova istanza di questo tipo con uno schema di <c>"Basic"</c>
	/// e l'username e la password forniti.
	/// </summary>
	/// <param name="userName">Lo username di autenticazione.</param>
	/// <param name="password">La password.</param>
	public BasicAuthenticationHeaderValue(string userName, string password)
		: base("Basic", Encode(userName, password))
	{
	}

	public static string Encode(string userName, string password)
	{
		// A null, empty or blank user name is rejected; a null password is allowed and becomes an
		// empty string after the colon.
		if (string.IsNullOrWhiteSpace(userName))
		{
			throw new ArgumentNullException(nameof(userName));
		}

		var credentials = userName + ':' + password;
		// Credentials are encoded as UTF-8 then Base64; "user" and "pass" give the Base64 of
		// "user:pass".
		return Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials));
	}
}
