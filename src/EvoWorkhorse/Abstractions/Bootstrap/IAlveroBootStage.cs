/*
 * Contract for one asynchronous startup step, which callers can cancel through a token.
 */
namespace EvoWorkhorse.Abstractions.Bootstrap;

public interface IAlveroBootStage {
	Task BootAsync(CancellationToken cancellationToken);
}
