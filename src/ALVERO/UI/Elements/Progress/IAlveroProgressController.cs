namespace ALVERO.UI.Elements.Progress;

using Microsoft.Extensions.Logging;
using System;
using System.Threading;

/// <summary>
/// Controller per gestire la comunicazione tra <see cref="IAlveroProgressWindow"/>
/// e il processo chiamante.
/// </summary>
public interface IAlveroProgressController : IAlveroWindow
{
    /// <summary>
    /// Cancellatore esterno.
    /// </summary>
    CancellationToken UserCancellation { get; }

    /// <summary>
    /// Evento sollevato quando l'utente ha cliccato sul pulsante "Annulla".
    /// </summary>
    event EventHandler UserCanceled;

    /// <summary>
    /// Stato attuale.
    /// </summary>
    string Status { get; }

    /// <summary>
    /// Percentuale attuale della barra di progresso.
    /// </summary>
    /// <remarks>
    /// Se assegnato a <see langword="null"/>, oppure se non impostata, la barra di
    /// progresso e' in modalita' "marquee".
    /// </remarks>
    float? Percent { get; set; }


    /// <summary>
    /// La gravità usa LogLevel, mentre la voce inviata sul pipe porta un byte.
    /// </summary>
    void AppendMessage(LogLevel severity, string caption);
}
