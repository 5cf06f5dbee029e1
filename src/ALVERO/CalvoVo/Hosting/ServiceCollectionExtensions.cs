/*
 * Creates the builder, which registers the core services immediately, then lets the optional
 * callback add shops before returning that builder.
 */
using Microsoft.Extensions.DependencyInjection;

namespace ALVERO.CalvoVo.Hosting ;

public static class ServiceCollectionExtensions
{
    public static CalvoVoBuilder AddCalvoVo(this IServiceCollection services, Action<CalvoVoBuilder>? configure = null)
    {
        var builder = new CalvoVoBuilder(services) ;
        
        configure?.Invoke(builder) ;
        
        return builder ;
    }
}
