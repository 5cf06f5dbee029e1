using PelteVia.SeTC.Options;
using System;

namespace ALVERO.UI.Internals;

/// <summary>
/// Provides a set of static methods for adding class mappings to 
/// <see cref="SetcPipeOptions"/> instance.
/// </summary>
internal static class AlveroUIDialogCallbackServiceSetcOptionsExtensions
{
    /// <summary>
    /// Adds the complete ALVERO UI dialog mappings to the <see cref="SetcPipeOptions"/> instance.
    /// </summary>
    /// <typeparam name="TOptions">
    /// The type of the <see cref="SetcPipeOptions"/> derivative.
    /// </typeparam>
    /// <param name="options">
    /// The <see cref="SetcPipeOptions"/> instance.
    /// </param>
    /// <param name="mapper">
    /// The <see cref="IAlveroUIDialogCallbackServiceMapper"/> instance.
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
    public static TOptions MapAlveroUIDialogCallbackService<TOptions>(
        this TOptions options,
        IAlveroUIDialogCallbackServiceMapper mapper)
        where TOptions : SetcPipeOptions
    {
        //  Validate parameters.
        //
        if (options is null)
        {
            // Both arguments are checked before anything is registered, so a failed call leaves
            // the options instance unchanged.
            throw new ArgumentNullException(nameof(options));
        }

        // A null mapper would otherwise reach options.Map and fail inside the pipe library with a
        // less specific error.
        if (mapper is null)
        {
            // The parameter name is reported so callers can tell which of the two arguments was
            // missing.
            throw new ArgumentNullException(nameof(mapper));
        }

        //  Apply changes.
        //
        options.Map(mapper);

        // Returning the same instance, typed as TOptions, lets callers chain further mapping calls
        // without losing the derived options type.
        return options;
    }
}
