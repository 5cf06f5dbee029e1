using System.ComponentModel;
using System.Reflection;

namespace PelteVia.Reflection;

/// <summary>
///     Fornisce una serie di metodi in grado di facilitare l'utilizzo degli oggetti
///     <see cref="MethodInfo" />.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public static class MethodInfoExtensions
{
    /// <summary>
    ///     Ottiene il metodo reale che implementa il metodo dell'interfaccia specificato.
    /// </summary>
    /// <param name="interfaceMethod">Il metodo di cui cercare l'implementazione.</param>
    /// <param name="implementationType">
    ///     Il tipo che eventualmente implementa l'interfaccia a cui appartiene il metodo specificato.
    /// </param>
    /// <returns>
    ///     Un oggetto <see cref="MethodInfo" /> contenente le informazioni sul metodo cercato per conto
    ///     del singolo tipo che implementa l'interfaccia rappresentata dal metodo specificato.
    /// </returns>
    /// <exception cref="ArgumentNullException">
    ///     Il parametro <paramref name="implementationType" /> oppure
    ///     <paramref name="interfaceMethod" /> è <see langword="null" />.
    /// </exception>
    /// <exception cref="ArgumentException">
    ///     Il metodo specificato non è dichiarato da un'interfaccia.
    /// </exception>
    /// <exception cref="MissingMethodException">
    ///     Il metodo specificato non è stato individuato.
    /// </exception>
    public static MethodInfo GetImplementation(this MethodInfo interfaceMethod, Type implementationType)
    {
        if (implementationType is null)
            throw new ArgumentNullException(nameof(implementationType));
        if (interfaceMethod is null)
            throw new ArgumentNullException(nameof(interfaceMethod));

        // Only interface methods have an entry in an interface map; others are refused early with
        // a clear message.
        var dt = interfaceMethod.DeclaringType;
        if (dt is not { IsInterface: true })
            throw new ArgumentException("Il metodo specificato non è dichiarato da un'interfaccia.", nameof(interfaceMethod));

        // GetInterfaceMap throws ArgumentException when implementationType does not implement that
        // interface.
        var map = implementationType.GetInterfaceMap(interfaceMethod.DeclaringType!);
        var index = Array.IndexOf(map.InterfaceMethods, interfaceMethod);
        if (index < 0)
            throw new MissingMethodException($"Impossibile individuare il metodo in {implementationType}.", interfaceMethod.Name);
        // InterfaceMethods and TargetMethods are parallel arrays, so the same index gives the
        // implementing method.
        return map.TargetMethods[index];
    }
}
