/*
 * Stores and reads AlveroExceptionData in an exception's Data dictionary, and turns exceptions
 * into dialog options. The getter creates and stores an empty record on first access, so the
 * configure callbacks edit the stored instance, while TryGetExceptionData only reads. The overload
 * with an out flag first asks for options with auto-ignore on. When that gives null, it marks the
 * exception as auto-ignored and builds the options again with auto-ignore off.
 */
using ALVERO.UI.Elements.Dialogs;
using ALVERO.UI.Elements.Dialogs.Primitives;
using System.Collections;

namespace ALVERO.UI.Exceptions;

public static partial class ExceptionExtensions
{
    /// <summary>
    /// Key under which AlveroExceptionData is kept in Exception.Data; every accessor here shares it.
    /// </summary>
    private const string ExceptionDataKey = "AlveroExceptionData";

    /// <summary>
    /// Markup section holding a single bottom link whose target is ex:dump.
    /// </summary>
    private static readonly AlveroDialogMarkupSection DumpExceptionMarkupSection = new()
    {
        BottomLinks = [new AlveroDialogUrl("ex:dump", (AlveroDialogMarkup)"Informazioni tecniche")]
    };

    public static AlveroExceptionData? TryGetExceptionData(this Exception ex)
    {
        var data = ex.Data[ExceptionDataKey];
        // A missing key yields null; any other type stored under the key makes this cast throw
        // InvalidCastException.
        return (AlveroExceptionData?)data;
    }

    public static AlveroExceptionData GetAlveroExceptionData(this Exception ex)
    {
        IDictionary dict = ex.Data;
        // The ??= operator writes a new record into Data only when the entry is absent or null, so
        // later calls return that same instance.
        return (AlveroExceptionData?)(dict[ExceptionDataKey] ??= new AlveroExceptionData())!;
    }

    public static TException SetAlveroExceptionData<TException>(this TException ex, AlveroExceptionData value) where TException : Exception
    {
        ex.Data[ExceptionDataKey] = value;
        return ex;
    }

    public static TException SetAlveroExceptionData<TException>(this TException ex, Action<TException, AlveroExceptionData> configure) where TException : Exception
    {
        AlveroExceptionData exData = ex.GetAlveroExceptionData();
        // The configure callback changes the stored record in place, and the exception is returned
        // for chaining, as in new InvalidOperationException().SetAlveroExceptionData(d =>
        // d.AllowRetry = true).
        configure.Invoke(ex, exData);
        return ex;
    }

    public static TException SetAlveroExceptionData<TException>(this TException ex, Action<AlveroExceptionData> configure) where TException : Exception =>
        ex.SetAlveroExceptionData((TException _, AlveroExceptionData exData) => configure.Invoke(exData));

    public static AlveroDialogOptions? ToAlveroDialogOptions(this Exception ex, AlveroExceptionData? overrides = null)
    {
        return ex.ToAlveroDialogOptionsCore(autoIgnore: true, ex.TryGetExceptionData(), overrides);
    }

    public static AlveroDialogOptions? ToAlveroDialogOptions(this Exception ex, out bool shouldAutoIgnore, AlveroExceptionData? overrides = null)
    {
        // .Data access may be expensive: only do it once
        AlveroExceptionData? exData = ex.TryGetExceptionData();
        AlveroDialogOptions? result = ex.ToAlveroDialogOptionsCore(autoIgnore: true, exData, overrides);
        shouldAutoIgnore = result is null;
        // Example: if the first pass gives null, shouldAutoIgnore becomes true and the second
        // pass, with autoIgnore false, still produces options for the caller.
        return result ?? ex.ToAlveroDialogOptionsCore(autoIgnore: false, exData, overrides);
    }
}
