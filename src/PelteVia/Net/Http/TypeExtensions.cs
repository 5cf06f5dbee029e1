using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace PelteVia.Net.Http;

/// <summary>
///     Fornisce una serie di metodi in grado di facilitare l'utilizzo degli oggetti
///     <see cref="Type" />.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public static class TypeExtensions
{
    /// <summary>
    ///     Indica se un oggetto implementa il pattern <i>TryParse</i>, comune anche alla maggior parte dei tipi primitivi del
    ///     framework.
    /// </summary>
    /// <exception cref="ArgumentNullException">Il tipo di cui verificare la presenza del pattern è <see langword="null" />.</exception>
    /// <returns>
    ///     <see langword="true" /> se il tipo è conforme al pattern, altrimenti <see langword="false" />.
    /// </returns>
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    public static bool HasTryParse(this Type type)
    {
        // ? If the specified type is an Enum, we will never get an exception from the public void Parse() method.
        // ? So we act immediately and allow it due to the architectural design of Enum, by declaring it due to
        // ? compatibility with TryParse() methods.
        if (type.IsEnum) return true;

        // FlattenHierarchy also includes public static TryParse methods inherited from base types.
        return type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy).Any(m =>
        {
            ParameterInfo[]? parameters = null;
            // Only the name and a bool return are checked first, so parameters are read only for
            // candidates.
            var complies = m.ReturnType == typeof(bool) && m.Name == "TryParse";
            if (complies)
            {
                // ? Let's see if the count of parameters is between 2 and 3 to be compliant with TryParse pattern.
                parameters = m.GetParameters();
                // Two parameters match TryParse(string, out T); three also allow a middle one such
                // as a format provider or style.
                complies = parameters?.Length is >= 2 and <= 3;
            }

            // ? Are the parameters compliance with TryParse pattern?
            if (complies && parameters!.First().ParameterType == typeof(string))
            {
                // Only the first and last parameters are checked; a three-parameter overload's
                // middle type is not constrained.
                var lastParameter = parameters!.Last();

                // ? Let's check if last parameter is an "out" parameter with the same type of the value to bind...
                return lastParameter is { IsOut: true } && lastParameter.ParameterType == type.MakeByRefType()!;
            }

            // A candidate with no string first parameter, for example one taking
            // ReadOnlySpan<char>, does not count.
            return false;
        });
    }
}
