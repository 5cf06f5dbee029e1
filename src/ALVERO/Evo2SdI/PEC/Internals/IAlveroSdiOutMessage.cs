namespace ALVERO.Evo2SdI.PEC.Internals {
	/// <summary>
	///     Messaggio in uscita
	/// </summary>
	public interface IAlveroSdiOutMessage {
		string Subject { get; }
		string Body { get; }

		/// <summary>
		/// Each attachment carries an open stream that the caller must dispose.
		/// </summary>
		IEnumerable<AlveroSdiOutAttachment> GetAttachments();
	}
}
