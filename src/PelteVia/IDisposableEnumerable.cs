namespace PelteVia;

/// <summary>
/// A sequence whose disposal disposes every element.
/// </summary>
public interface IDisposableEnumerable<out T> : IEnumerable<T>, IDisposable where T : IDisposable
{
}

/// <summary>
/// A sequence whose asynchronous disposal disposes every element.
/// </summary>
public interface IAsyncDisposableEnumerable<out T> : IEnumerable<T>, IAsyncDisposable where T : IAsyncDisposable
{
}
