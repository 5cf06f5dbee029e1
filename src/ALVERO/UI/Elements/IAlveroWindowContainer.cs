namespace ALVERO.UI.Elements;

using System.Security.Policy;
using ALVERO.UI.Hosting;

/// <summary>
/// Id è null quando non contiene ancora una finestra.
/// </summary>
public interface IAlveroWindowContainer
{
    /// <summary>
    /// Ottiene l'identificativo <see cref="IAlveroWindow"/> contenuto.
    /// </summary>
    uint? Id { get; }

    /// <summary>
    /// Ottiene il processo che ha creato questo oggetto.
    /// </summary>
    IAlveroUIProcess HostingProcess { get; }
}
