/*
 * Contract for sending an outgoing message asynchronously, with optional cancellation.
 */
namespace ALVERO.Evo2SdI.PEC.Internals {
	public interface IAlveroSdiService {
		Task InviaAsync(AlveroSdiOutMessage pecMessage, CancellationToken cancellationToken = default);
	}
}
