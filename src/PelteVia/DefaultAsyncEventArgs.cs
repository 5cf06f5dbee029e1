/*
 * Record-struct form of async event args, where a null task collection is replaced by a new List.
 * default(DefaultAsyncEventArgs) skips that initializer and leaves Tasks null. ToString writes
 * record-style text, with Tasks printed through the collection's own ToString.
 */
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PelteVia;

public readonly record struct DefaultAsyncEventArgs(ICollection<Task> Tasks = null, CancellationToken CancellationToken = default) : IAsyncEventArgs
{
    public CancellationToken CancellationToken { get; init; } = CancellationToken;
    public ICollection<Task> Tasks { get; } = Tasks ?? new List<Task>();
    public override string ToString()
    {
        StringBuilder builder = new();
        builder.Append(nameof(DefaultAsyncEventArgs));
        builder.Append(" { ");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }
        builder.Append('}');
        return builder.ToString();
    }
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append($"{nameof(CancellationToken)} = ");
        builder.Append(CancellationToken.ToString());
        builder.Append($", {nameof(Tasks)} = ");
        builder.Append(Tasks);
        return true;
    }
}
