namespace ALVERO.UI.Elements.Progress;

using PelteVia;

/// <summary>
/// Rende scrivibile Status, che il controller espone in sola lettura.
/// </summary>
public interface IAlveroProgressWindow : IAlveroProgressController, ILibAsyncDisposable
{
    /// <summary>
    /// Ottiene o imposta lo stato di avanzamento attuale.
    /// </summary>
    new string Status { get; set; }
}
