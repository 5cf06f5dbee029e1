using PelteVia.SeTC.Options;

namespace PelteVia.SeTC;

/// <summary>
/// Represents all of the fields you need to fully enable the Strongly-Evolutive Type Conventions framework for EvoPackets
/// </summary>
public interface ISetcPipe : ISetcPipeWriter, IAsyncDisposable
{
    /// <summary>
    /// Gets the configuration object with the serializer, logger, pipe name, etc.
    /// </summary>
    ISetcPipeOptions Options { get; }

    /// <summary>
    /// Returns true if <see cref="CloseAsync"/> was called on this instance
    /// </summary>
    bool IsClosed { get; }

    /// <summary>
    /// Returns the exception that closed the pipe
    /// </summary>
    Exception? CloseReason { get; }

    /// <summary>
    /// An event that is called before the pipe closes. Handler must be non-blocking.
    /// </summary>
    event EventHandler<SetcPipeCloseEventArgs>? PipeClosing;

    /// <summary>
    /// An event that is called after the pipe closes. Handler must be non-blocking.
    /// </summary>
    event EventHandler<SetcPipeCloseEventArgs>? PipeClosed;

    /// <summary>
    /// Starts the graceful shutdown of the pipe
    /// </summary>
    Task CloseAsync();

    /// <summary>
    /// Waits until the pipe is closed
    /// </summary>
    /// <param name="cancellationToken">Token to cancel waiting for the pipe to close, either organically or forcefully</param>
    Task WhenClosed(CancellationToken cancellationToken = default);
}
