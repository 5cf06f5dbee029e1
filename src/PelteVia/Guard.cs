using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace PelteVia;

/// <summary>
/// Offers control methods for checking, modifying, and removing parameters.
/// </summary>
[DebuggerStepThrough]
[StackTraceHidden]
public static class Guard
{
    /// <summary>
    /// Postcondition or precondition to check that a statement is true.
    /// Can be included and elided with compilation symbols or target renderings with this method's conditional attributes (<see cref="ConditionalAttribute"/> attributes).
    /// </summary>
    /// <param name="condition"></param>
    /// <param name="paramName"></param>
    /// <param name="message"></param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [Conditional("GUARD")]
    [Conditional("DEBUG")]
    public static void Assert(bool condition, string paramName, [CallerArgumentExpression(nameof(condition))] string? message = null)
    {
        // Calls are compiled away unless GUARD or DEBUG is defined, and then their argument
        // expressions are not evaluated either. A condition must not carry side effects the caller
        // depends on.
        if (condition)
            return;

        // The message defaults to the condition's source text, for example "count > 0". An
        // explicitly empty message yields the fixed text alone.
        message = (message is { Length: > 0 } ? "Condizione di accettabilità non verificata sul parametro: " + message : "Condizione di accettabilità non verificata sul parametro");
        throw new ArgumentException(message, paramName);
    }

    /// <summary>
    /// Tells the compiler and the IDE to accept the instance as an instance the static method specifies.<br/>
    /// Generally used for indirect conversions.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="paramValue"></param>
    /// <param name="paramName"></param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
#pragma warning disable IDE0060
    [return: NotNullIfNotNull(nameof(paramValue))]
    public static T? As<T>(object? paramValue, [CallerArgumentExpression(nameof(paramValue))] string? paramName = null) => (T?)paramValue;
#pragma warning restore IDE0060

    /// <summary>
    /// Evaluates whether an instance matches a specified type.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="paramValue"></param>
    /// <param name="paramName"></param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [Conditional("GUARD")]
    [Conditional("DEBUG")]
    private static void Supports<T>(object? paramValue, string paramName)
    {
        // Null is always rejected, even when T is a reference or nullable type.
        if (paramValue == null || paramValue is not T)
            throw new ArgumentException($"Previsto un valore di tipo {typeof(T)}.", paramName);
    }

    /// <summary>
    /// Evaluates whether the value is not equal to a specified <paramref name="unwantedValue"/> through a method comparing it with the <see cref="object.Equals(object)"/> method.
    /// </summary>
    /// <param name="paramValue"></param>
    /// <param name="unwantedValue"></param>
    /// <param name="paramName"></param>
    /// <exception cref="ArgumentException"></exception>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [Conditional("GUARD")]
    [Conditional("DEBUG")]
    public static void NotEq(object? paramValue, object unwantedValue, [CallerArgumentExpression(nameof(paramValue))] string? paramName = null)
    {
        // Passes whenever either value is null. Equality uses paramValue's own Equals, so a boxed
        // int 5 is not equal to a boxed long 5 and is not rejected.
        if (unwantedValue != null && paramValue != null && paramValue.Equals(unwantedValue))
            throw new ArgumentException($"Previsto valore diverso da {unwantedValue}.", paramName);
    }

    /// <summary>
    /// Returns the given value.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="paramValue"></param>
    /// <param name="paramName"></param>
    /// <param name="unwantedValue"></param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
#pragma warning disable IDE0060
    public static T GetNotEq<T>(T paramValue, object unwantedValue, [CallerArgumentExpression(nameof(paramValue))] string? paramName = null) => paramValue;
#pragma warning restore IDE0060

    /// <summary>
    /// Evaluates whether the value is not equal to the <see langword="null"/> value.
    /// </summary>
    /// <param name="paramValue"></param>
    /// <param name="paramName"></param>
    /// <exception cref="ArgumentNullException"></exception>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [Conditional("GUARD")]
    [Conditional("DEBUG")]
    public static void NotNull(object? paramValue, [CallerArgumentExpression(nameof(paramValue))] string? paramName = null)
    {
        // paramName defaults to the caller's argument text, so the exception names the expression
        // as written, for example "options.Path".
        if (paramValue == null)
            throw new ArgumentNullException(paramName);
    }

    /// <summary>
    /// Returns the given value.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="paramValue"></param>
    /// <param name="paramName"></param>
#pragma warning disable IDE0060
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static T GetNotNull<T>(this T paramValue, [CallerArgumentExpression(nameof(paramValue))] string? paramName = null) => paramValue;
#pragma warning restore IDE0060
}
