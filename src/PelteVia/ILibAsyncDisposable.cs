namespace PelteVia;

using PelteVia.Threading;

/// <summary>
/// Irappresenta un oggetto che può liberare risorse di sistema in modo asincrono,
/// tramite la porzione gestita del runtime.
/// </summary>
public interface ILibAsyncDisposable {
    /// <summary>
    /// Tenta un dispose asincrono dell'oggetto.
    /// </summary>
    public LibValueTask DisposeAsync();
}
