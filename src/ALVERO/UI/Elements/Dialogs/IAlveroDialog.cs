namespace ALVERO.UI.Elements.Dialogs;

using ALVERO.UI.Elements.Dialogs.Primitives;
using PelteVia;
using PelteVia.Threading;
using System;
using System.Threading;


/// <summary>
/// La chiusura è asincrona; dopo il rilascio l'Id non va più usato.
/// </summary>
public interface IAlveroDialog : IAlveroWindow, IAlveroDialogState, ILibAsyncDisposable
{
    event EventHandler<AlveroDialogButtonEventArgs> ButtonClicked;
    event EventHandler<AlveroDialogClosingEventArgs> Closing;
    event EventHandler<AlveroDialogHyperlinkEventArgs> HyperlinkClicked;
    event EventHandler<AlveroDialogExpandedEventArgs> Expanded;
    event EventHandler<AlveroDialogVerificationEventArgs> VerificationClicked;

    /// <summary>
    /// Il risultato riflette l'enum AlveroDialogResult, non il pulsante personalizzato, che si legge
    /// da Button.
    /// </summary>
    LibValueTask<AlveroDialogResult> ShowAsync(CancellationToken cancellationToken);
}
