namespace ALVERO.Evo2SdI.PEC.Internals {
	/// <summary>
	///     Allegato
	/// </summary>
	public record AlveroSdiOutAttachment (
		/// <summary>
		///     Nome del file
		/// </summary>
		string Name,

		/// <summary>
		///     Tipo MIME
		/// </summary>
		string MimeType,

		/// <summary>
		///     Stream in lettura del contenuto
		/// </summary>
		Stream ContentStream
	) {
		/// <summary>
		/// Leading dots are trimmed and case is ignored, so ".P7M" gives "application/pkcs7-mime".
		/// Any other extension returns null.
		/// </summary>
		public static string? GetMimeType(ReadOnlySpan<char> extension) {
			extension = extension.TrimStart('.');
			if (extension.Equals("xml", StringComparison.OrdinalIgnoreCase))
				return "application/xml";
			if (extension.Equals("p7m", StringComparison.OrdinalIgnoreCase))
				return "application/pkcs7-mime";
			if (extension.Equals("zip", StringComparison.OrdinalIgnoreCase))
				return "application/zip";
			return null;
		}
	}
}
