namespace PelteVia;

/// <summary>
/// Argomento di evento asincrono.
/// </summary>
public interface IAsyncEventArgs {
    /// <summary>
    /// Token di cancellazione.
    /// </summary>
    public CancellationToken CancellationToken { get; init; }

    /// <summary>
    /// La collezione di <see cref="Task"/> da attendere prima di invocare l'evento successivo.
    /// </summary>
    public ICollection<Task> Tasks { get; }
}
