/*
 * Provides one shared failure marker with null shop parameters and no stack trace, which
 * StripManagedFailures removes from aggregates.
 */
using ALVERO.CalvoVo.Data.Evo.Model;

namespace ALVERO.CalvoVo.Exceptions.Internals ;

internal sealed class ManagedEntityFailure : CalvoVoException
{
    public static ManagedEntityFailure Instance { get ; } = new() ;
    
    private ManagedEntityFailure() : base(null!, "Errore durante il processamento dell'entità") { }

    public override string? StackTrace => null ;
}  
