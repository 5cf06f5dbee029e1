namespace PelteVia.Reusability.Events;

/// <summary>
/// What happens to a pooled instance.
/// </summary>
public enum ReusableObjectEventKind
{
    /// <summary>The instance is handed out.</summary>
    Acquired,
    /// <summary>The instance comes back to be kept.</summary>
    Returning,
    /// <summary>The kept instance must clear its state for the next user.</summary>
    Reset,
    /// <summary>The pool lets the instance go.</summary>
    Dropped
}

/// <summary>
/// Called by a pool for one of its instances.
/// </summary>
public delegate void ReusableObjectEvent<T>(ReusableObjectPool<T> pool, T instance);
