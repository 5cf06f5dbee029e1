using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;

using PelteVia.Reusability;
using PelteVia.Logging.Internals;

namespace PelteVia.Logging.Internals;

/// <summary>
/// Holds its provider only weakly, so a live logger does not keep a disposed provider alive; once
/// the provider is gone, calls become no-ops or return false.
/// </summary>
internal sealed class BackgroundLogger : ISubLogger
{
    #region Error Messages

    /// <summary>
    /// Message for logging through a logger whose provider is gone.
    /// </summary>
    internal const string EOrphan = "Logging attraverso un'istanza BackgroundLogger orfana.";

    #endregion

    #region Private members

    // Contains weak reference to main Logger.
    private WeakReference<BackgroundLoggerProvider> Weak;

    #endregion

    #region Internal members

    // Used to store the scope instance.
    internal readonly AsyncLocal<IBackgroundLoggerScope?> Scope;

    /// <returns> Weak reference to parent <see cref="BackgroundLoggerProvider"/>. </returns>
    internal BackgroundLoggerProvider? Parent => Weak.TryGetTarget(out var weak) ? weak : null;

    #endregion

    #region Constructor

    /// <param name="weakParent">Weak reference to parent (Logger)</param>
    /// <param name="category">Logger's category</param>
    public BackgroundLogger(
        WeakReference<BackgroundLoggerProvider> weakParent,
        string category)
    {
        Weak = weakParent;
        // AsyncLocal keeps the current scope per async flow, so concurrent operations see only
        // their own nested scopes.
        Scope = new AsyncLocal<IBackgroundLoggerScope?>();
        Category = category;
    }

    #endregion

    #region ISubLogger members

    /// <inheritdoc/>
    public string Category { get; }

    #endregion

    #region ILogger implementation

    /// <inheritdoc cref="ILogger.Log{TState}"/>
    public void Log<TState>(
        LogLevel                                logLevel,
        EventId                                 eventId,
        TState                                  state,
        Exception?                              exception,
        Func<TState, Exception?, string>?  formatter)
    {
        // Inside an active scope, the entry goes through the scope so its state travels with it.
        if (Scope.Value is ILogger scopeLogger)
        {
            scopeLogger.Log(logLevel, eventId, state, exception, formatter);
        }
        else
        {
            // Empty marks the scope type when no scope is active.
            Parent?.Log<Empty, TState>(Category, scope: null, logLevel, eventId, state, exception, formatter!);
        }
    }

    /// <inheritdoc cref="ILogger.IsEnabled(LogLevel)" />
    public bool IsEnabled(LogLevel logLevel)
        => Parent?.IsEnabled(Category, logLevel) ?? false;

    /// <returns>
    /// Returns an instance of the <see cref="IBackgroundLoggerScope{TScope}"/>,
    /// which scope will be passed to backend, where backend will know which scope was used
    /// during the log method call and act accordingly.
    /// <br />
    /// If returned null - backend will consider this as non-supported scope type.
    /// <br />
    /// <paramref name="state"/> can be null.
    /// </returns>
    public IDisposable? BeginScope<TState>(TState state) => Parent?.BeginScope(this, state);

    #endregion

    #region Internal methods

    /// <param name="state"> Scope's state of type <typeparamref name="TState"/>. </param>
    /// <returns>
    /// Instance of <see cref="BackgroundLoggerScope{TState}"/>, that will be passed to log methods,
    /// and to be used to log along with certain <paramref name="state"/>.
    /// </returns>
    internal BackgroundLoggerScope<TState>? InternalBeginScope<TState>(TState state)
    {
        // Create a new scope
        BackgroundLoggerScope<TState> scope = new(new(this), Scope.Value, state);

        // Set this scope as the current one, and store the old one, so we can restore it later on dispose
        Scope.Value = scope;

        // Return the scope
        return scope;
    }

    #endregion
}

/// <summary> <see cref="IDisposable"/> scope instance used by <see cref="BackgroundLogger.InternalBeginScope{TState}"/>. </summary>
/// <typeparam name="TScope"> Scope's type that will be used to abstract a scope as an <see cref="ILogger"/>. </typeparam>
internal sealed class BackgroundLoggerScope<TScope> : IBackgroundLoggerScope<TScope>
{
    #region Error messages

    /// <summary> Error from attempting to use orphaned <see cref="BackgroundLoggerScope{TScope}"/>. </summary>
    private const string EOrphan = "Logging attraverso un'istanza BackgroundLoggerScope orfana";

    #endregion

    #region Private members

    // Parent BackgroundLogger's weak reference.
    private WeakReference<BackgroundLogger> Weak;

    // To be used as the top-level scope to fallback to after Dispose.
    private IBackgroundLoggerScope? OuterScope;

    // The scope's state that will be passed to the log methods.
    private TScope State;

    #endregion

    /// <param name="weakParent"> Weak reference to logger. </param>
    /// <param name="outerScope"> The scope to fallback to after <see cref="Dispose"/> called. </param>
    /// <param name="scopeState"> The scope state that will be passed to the log methods. </param>
    public BackgroundLoggerScope(
        WeakReference<BackgroundLogger>    weakParent,
        IBackgroundLoggerScope?            outerScope,
        TScope                             scopeState)
    {
        Weak = weakParent;
        OuterScope = outerScope;
        State = scopeState;
    }

    #region IBackgroundLoggerScope<TScope> members

    TScope IBackgroundLoggerScope<TScope>.State => State;

    #endregion

    #region Private properties

    // Returns the parent logger, or null if it is no longer alive.
    private BackgroundLogger? Parent
    {
        #region JIT Directive

        [MethodImpl(MethodImplOptions.AggressiveInlining)]

        #endregion
        get
        {
            // Null once the parent logger has been collected.
            return Weak.TryGetTarget(out var weak) ? weak : null;
        }
    }

    #endregion

    #region IDisposable members

    /// <summary>
    /// Restores the scope that was current when this one began; with out-of-order disposal, later
    /// scopes are overwritten.
    /// </summary>
    public void Dispose()
    {
        // Restore the outer scope
        if (Weak.TryGetTarget(out var logger))
        {
            logger.Scope.Value = OuterScope;
        }
    }

    #endregion

    #region ILogger members

    public void Log<TState>(
        LogLevel                            logLevel,
        EventId                             eventId,
        TState                              state,
        Exception?                          exception,
        Func<TState, Exception?, string>?   formatter)
    {
        // Assumes the parent logger is still alive whenever a scope logs.
        Weak.TryGetTarget(out var logger);
        var parent = logger!.Parent;
        if (parent is null) return; // Parent got disposed

        parent.Log<TScope, TState>(logger.Category, this, logLevel, eventId, state, exception, formatter!);
    }

    /// <summary>
    /// Reports disabled once either the logger or its provider has been collected.
    /// </summary>
    public bool IsEnabled(LogLevel logLevel) => Parent?.Parent?.IsEnabled(Parent.Category, logLevel) ?? false;

    /// <summary>
    /// Nested scopes start from the logger, so the new scope links to the current one.
    /// </summary>
    public IDisposable? BeginScope<TNewScope>(TNewScope state) => Parent?.BeginScope(state);

    #endregion

    public override string? ToString() => State?.ToString();
}
