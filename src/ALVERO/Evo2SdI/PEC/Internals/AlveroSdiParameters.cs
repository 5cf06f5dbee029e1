/*
 * Reads PEC mailbox settings from an INI file whose name includes the session's EvoAz value. It
 * also recovers the stored mailbox password: values marked as encoder format are decoded, plain
 * base64 values are decoded and rewritten through the encoder, and results are cached for the
 * whole process.
 */
using System.Collections.Concurrent;
using System.Text;
using EvoWorkhorse.Abstractions;
using PelteVia;
using PelteVia.Formats.Ini;
using ALVERO.Hosting;
using ALVERO.Text;
using Microsoft.Extensions.Logging;

namespace ALVERO.Evo2SdI.PEC.Internals {
	public class AlveroSdiParameters(IAlveroHost host, ILogger<AlveroSdiParameters> logger) {
		private const string EncoderSeed = "<encoder-seed>";

		private readonly ILogger<AlveroSdiParameters> logger = logger;

		/// <summary>
		/// The path is fixed when the instance is built, and each property below calls Ini.Read on
		/// every access.
		/// </summary>
		public IniFile Ini { get; } = new(host.EvoSession.GetResPath() / $"sdi.az{host.EvoSession.EvoAz}.ini");

		public string Email => Ini.Read("PECRicezione", "Email").AsString;

		/// <summary>
		/// An empty or missing PECInvio Email falls back to the built-in SdI address.
		/// </summary>
		public string EmailSdI => Ini.Read("PECInvio", "Email").AsString is { Length: > 0 } value ? value : "sdi01@pec.fatturapa.it";

		public string SmtpsHost => Ini.Read("PECRicezione", "SMTP").AsString;

		/// <summary>
		/// When Port yields no value, 465 is used.
		/// </summary>
		public ushort SmtpsPort => Ini.Read("PECRicezione", "Port").AsUInt16 ?? 465;

		public string SmtpsUser => Ini.Read("PECRicezione", "Login").AsString;

		/// <summary>
		/// This is static, so every instance shares it, and it is keyed by the stored encoded text,
		/// so a changed INI value misses and is decoded again.
		/// </summary>
		private static readonly ConcurrentDictionary<string, string> DecoderCache = new();

		public async ValueTask<string> GetPasswordAsync(IAlveroSecretEncoder encoder, CancellationToken cancellationToken = default) {
			var encoded = (Ini.Read("PECRicezione", "Password")).AsString;
			if (DecoderCache.TryGetValue(encoded, out var pwd))
				return pwd;
#pragma warning disable CS0618
			// A "2$" prefix marks encoder format: the prefix is dropped and the rest is decoded.
			if (encoded!.StartsWith("2$")) {
				encoded = encoded[2..];
				pwd = await encoder.DecodeAsync(EncoderSeed, encoded, cancellationToken);
			} else if (Convert.TryFromBase64String(encoded, new byte[encoded.Length].ToVar(out var buffer), out var len)) {
				pwd = Encoding.UTF8.GetString(buffer, 0, len);
				try {
					logger.LogWarning("Ri/codifica della password PEC");
					encoded = await encoder.EncodeAsync(EncoderSeed, pwd, cancellationToken);
					Ini.Write("PECRicezione", "Password", encoded);
					await Ini.FlushAsync(cancellationToken);
				} catch (Exception ex) {
					logger.LogWarning(ex, "Errore durante la ri/codifica della password PEC");
				}
			}
#pragma warning restore CS0618
			// If neither form matched, the result is an empty string and nothing is cached.
			if (pwd == null)
				return string.Empty;
			// After a successful re-encode, this key is the new INI value, so the next call hits
			// the cache.
			DecoderCache[encoded] = pwd;
			return pwd;
		}

	}
}
