using System;
using System.Threading;
using System.Threading.Tasks;
using PelteVia.SeTC;

namespace ALVERO.UI.Internals;

/// <summary>
/// Struct di sola lettura: ogni chiamata viene inoltrata al processo UI tramite il PipeWriter
/// ricevuto, senza alcuno stato proprio.
/// </summary>
internal readonly struct AlveroUIProgressService : IAlveroUIProgressService
{
    public ISetcPipeWriter PipeWriter { get; }

    public AlveroUIProgressService(ISetcPipeWriter pipeWriter)
    {
        // Il writer nullo è rifiutato subito, così ogni metodo può usare PipeWriter senza
        // controlli.
        this.PipeWriter = pipeWriter ?? throw new ArgumentNullException(nameof(pipeWriter));
    }



    /// <summary>
    /// Il nome della convenzione coincide con la stringa passata a SendAsync; se si cambia uno dei
    /// due, vanno cambiati entrambi.
    /// </summary>
    [SetcConvention("ALVERO.UI.Internals.AlveroUIProgressService.CreateProgressWnd")]
    private record CreateProgressWndParams(AlveroUIProgressOptions Options);


    /// <summary>
    /// Crea la finestra di avanzamento secondo le opzioni specificate.
    /// </summary>
    /// <param name="options">
    /// <see cref="AlveroUIProgressOptions"/> - Opzioni di configurazione della finestra: titolo della
    /// barra, stato iniziale, icona e livello minimo di visibilità.
    /// </param>
    /// <returns>
    /// <see cref="uint"/> - Identificativo dell'oggetto <see cref="IAlveroProgressWindow"/>.
    /// </returns>
    public Task<uint> CreateProgressWndAsync(AlveroUIProgressOptions options, CancellationToken cancellationToken = default)
    {
        // Le opzioni viaggiano racchiuse in un record parametri, non come argomento diretto.
        CreateProgressWndParams sendParams = new CreateProgressWndParams(options);

        // "uint32" indica il tipo atteso in risposta, che deve corrispondere al tipo generico
        // uint.
        return PipeWriter.SendAsync<uint>(sendParams, cancellationToken,
            "ALVERO.UI.Internals.AlveroUIProgressService.CreateProgressWnd", "uint32");
    }

    /// <summary>
    /// Anche qui attributo e stringa di SendAsync devono restare allineati.
    /// </summary>
    [SetcConvention("ALVERO.UI.Internals.AlveroUIProgressService.FinalizeProgressWnd")]
    private record FinalizeProgressWndParams(uint WndId);
    /// <summary>
    /// Chiude la finestra specificata.
    /// </summary>
    /// <param name="wndId">
    /// <see cref="uint"/> - Identificativo dell'oggetto <see cref="IAlveroProgressWindow"/>.
    /// </param>
    public Task FinalizeProgressWndAsync(uint wndId, CancellationToken cancellationToken = default)
    {
        FinalizeProgressWndParams sendParams = new FinalizeProgressWndParams(wndId);

        // Nessun valore di ritorno: il Task si completa all'esito dell'invio sul pipe.
        return PipeWriter.SendAsync(sendParams, cancellationToken, 
            "ALVERO.UI.Internals.AlveroUIProgressService.FinalizeProgressWnd");
    }


    /// <summary>
    /// Stesso nome nell'attributo e nella stringa di SendAsync.
    /// </summary>
    [SetcConvention("ALVERO.UI.Internals.AlveroUIProgressService.AddProgressLogEntry")]
    private record AddProgressLogEntryParams(uint WndId, AlveroUIProgressLogEntry Entry);
    /// <summary>
    /// Aggiunge una riga di registro alla finestra.
    /// </summary>
    /// <param name="wndId"><see cref="uint"/> - Identificativo della finestra.</param>
    /// <param name="entry"><see cref="AlveroUIProgressLogEntry"/> - Informazioni dell'entry.</param>
    public Task AddProgressLogEntryAsync(uint wndId, AlveroUIProgressLogEntry entry, CancellationToken cancellationToken = default)
    {
        AddProgressLogEntryParams sendParams = new AddProgressLogEntryParams(wndId, entry);

        return PipeWriter.SendAsync(sendParams, cancellationToken, 
            "ALVERO.UI.Internals.AlveroUIProgressService.AddProgressLogEntry");
    }


    /// <summary>
    /// Stesso nome nell'attributo e nella stringa di SendAsync; Percent è annullabile perché null
    /// ha un significato proprio.
    /// </summary>
    [SetcConvention("ALVERO.UI.Internals.AlveroUIProgressService.SetProgressStatus")]
    private record SetProgressStatusParams(uint WndId, string Status, float? Percent);
    /// <summary>
    /// Modifica lo stato e la percentuale della barra.
    /// </summary>
    /// <param name="wndId"><see cref="uint"/> - Identificativo della finestra.</param>
    /// <param name="status"><see cref="string"/> - Nuovo stato.</param>
    /// <param name="percent"><see cref="float"/> <see langword="null"/> - Percentuale della barra.
    /// Se <see langword="null"/> imposta la barra in modalita' marquee.</param>
    public Task SetProgressStatusAsync(uint wndId, string status, float? percent, CancellationToken cancellationToken = default)
    {
        SetProgressStatusParams sendParams = new SetProgressStatusParams(wndId, status, percent);

        // Un percent null va inviato così com'è, perché la barra lo tratta come modalità marquee.
        return PipeWriter.SendAsync(sendParams, cancellationToken, 
            "ALVERO.UI.Internals.AlveroUIProgressService.SetProgressStatus");
    }
}
