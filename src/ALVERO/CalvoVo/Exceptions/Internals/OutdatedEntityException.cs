/*
 * Signals that an entity changed after the operation started, and keeps the remote mapping
 * involved after passing it through Guard.GetNotNull.
 */
using PelteVia ;

using ALVERO.UI.Exceptions ;

using Microsoft.Extensions.Logging;

using ALVERO.CalvoVo.Model.Remote;

namespace ALVERO.CalvoVo.Exceptions.Internals ;

internal class OutdatedEntityException : Exception
{
    public IMappedRemoteEntity Mapping { get ; }

    public OutdatedEntityException(IMappedRemoteEntity mapping) : base("Entità modificata in seguito all'avvio dell'operazione.")
    {
        Mapping = Guard.GetNotNull(mapping) ;
        
        // The exception data is set to auto-ignore in dialogs and uses information severity.
        this.SetAlveroExceptionData(dialogOptions =>
        {
            dialogOptions.AutoIgnore = true ;
            dialogOptions.Severity = LogLevel.Information;
        }) ;
    }
}
