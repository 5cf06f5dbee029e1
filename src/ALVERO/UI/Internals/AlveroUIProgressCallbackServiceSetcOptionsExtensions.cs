using PelteVia.SeTC.Options;
using System;

namespace ALVERO.UI.Internals;

/// <summary>
/// Provides a set of static methods for adding class mappings to 
/// <see cref="SetcPipeOptions"/> instance.
/// </summary>
internal static class AlveroUIProgressCallbackServiceSetcOptionsExtensions
{
    /// <summary>
    /// Adds the complete ALVERO UI progress mappings to the <see cref="SetcPipeOptions"/> instance.
    /// </summary>
    /// <typeparam name="TOptions">
    /// The type of the <see cref="SetcPipeOptions"/> derivative.
    /// </typeparam>
    /// <param name="options">
    /// The <see cref="SetcPipeOptions"/> instance.
    /// </param>
    /// <param name="mapper">
    /// The <see cref="IAlveroUIProgressCallbackServiceMapper"/> instance.
    /// </param>
    /// <returns>
    /// The <see cref="SetcPipeOptions"/> instance.
    /// </returns>
    /// <exception cref="ArgumentNullException">
    /// The value of one of the following parameters is 
    /// <see langword="null"/>:
    /// <list type="bullet">
    /// <item>
    /// <description>
    /// <paramref name="options"/>
    /// </description>
    /// </item>
    /// <item>
    /// <description>
    /// <paramref name="mapper"/>
    /// </description>
    /// </item>
    /// </list>
    /// </exception>
    public static TOptions MapAlveroUIProgressCallbackService<TOptions>(
        this TOptions options,
        IAlveroUIProgressCallbackServiceMapper mapper)
        where TOptions : SetcPipeOptions
    {
        //  Validate parameters.
        //
        if (options is null)
        {
            // This validation matches the dialog mapping helper: both arguments are checked before
            // anything is registered.
            throw new ArgumentNullException(nameof(options));
        }

        // A null progress mapper is rejected here so the pipe options are never changed by a
        // partial registration.
        if (mapper is null)
        {
            // The parameter name is reported so callers can tell which of the two arguments was
            // missing.
            throw new ArgumentNullException(nameof(mapper));
        }

        //  Apply changes.
        //
        options.Map(mapper);

        // The same instance is returned so progress and dialog mappings can be chained on one
        // options object.
        return options;
    }
}
