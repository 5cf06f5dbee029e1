using PelteVia.Exceptions;
using PelteVia.IO;

namespace ALVERO.Evo2SdI.PEC.Internals {
	/// <summary>
	///     Messaggio in uscita
	/// </summary>
	public record AlveroSdiOutMessage : IAlveroSdiOutMessage {
		public AlveroSdiOutMessage(string subject, string body, IReadOnlyList<string> attachmentPaths) {
			Subject = subject;
			Body = body;
			AttachmentPaths = attachmentPaths;
		}

		/// <summary>
		///     Oggetto del messaggio email
		/// </summary>
		public string Subject { get; init; }

		/// <summary>
		///     Corpo del messaggio
		/// </summary>
		public string Body { get; init; }

		/// <summary>
		///     Percorsi fisici in disco dei file da allegare in copia
		/// </summary>
		public IReadOnlyList<string> AttachmentPaths { get; init; }

		/// <summary>
		/// Lazy: each file is opened only when enumeration reaches it. The caller owns every
		/// returned stream and must dispose it.
		/// </summary>
		public IEnumerable<AlveroSdiOutAttachment> GetAttachments() {
			foreach (var path in AttachmentPaths) {
				FileStream stream;
				try {
					stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.SequentialScan | FileOptions.Asynchronous);
				} catch (Exception ex) {
					// The message names only the file, not its directory; it is meant for the user, so
					// it reaches the caller even when exceptions are private.
					throw new PublicException("Impossibile allegare `" + new PathString(path).GetFileName() + "`: " + ex.Message, ex);
				}
				// Null for unrecognized extensions.
				var typeName = AlveroSdiOutAttachment.GetMimeType(Path.GetExtension(path.AsSpan()));
				yield return new(Path.GetFileName(path), typeName, stream);
			}
		}
	}
}
