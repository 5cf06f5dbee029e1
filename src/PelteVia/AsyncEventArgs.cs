/*
 * Base event args that carry a collection for handlers to add pending work to, and a cancellation
 * token to pass to that work. A null collection is replaced by a new List. The Empty factories
 * build the struct DefaultAsyncEventArgs, not this class.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PelteVia;

public class AsyncEventArgs : EventArgs, IAsyncEventArgs
{
    protected AsyncEventArgs(ICollection<Task>? tasks = null, CancellationToken cancellationToken = default)
    {
        Tasks = tasks ?? new List<Task>();
        CancellationToken = cancellationToken;
    }

    public static DefaultAsyncEventArgs Empty(ICollection<Task> tasks, CancellationToken cancellationToken = default) => new(tasks, cancellationToken);
    public static DefaultAsyncEventArgs Empty(CancellationToken cancellationToken = default) => Empty(default(ICollection<Task>), cancellationToken);
    public CancellationToken CancellationToken { get; init; }
    public ICollection<Task> Tasks { get; }
}
