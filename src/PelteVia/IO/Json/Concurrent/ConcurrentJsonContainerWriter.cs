/*
 * Wraps an IJsonContainerWriter for concurrent callers. When the base writer is not already an
 * IConcurrentJsonContainerWriter, each append is enqueued on a TaskRunner rather than called
 * directly; otherwise calls pass straight through. Disposing disposes only that runner, not the
 * base writer.
 */
using System.Text.Json;
using PelteVia.Threading;

namespace PelteVia.IO.Json.Concurrent;

public class ConcurrentJsonContainerWriter(IJsonContainerWriter baseWriter) : IConcurrentJsonContainerWriter, IAsyncDisposable
{
    private readonly IJsonContainerWriter _baseWriter = baseWriter;
    private readonly TaskRunner? _runner = baseWriter is not IConcurrentJsonContainerWriter ? new TaskRunner(1, true) : null;

    public ValueTask<JsonContainerPosition> AppendAsync(object? value, Type valueType,
        JsonSerializerOptions? serializerOptions = null,
        CancellationToken cancellationToken = default)
    {
        // The caller's token goes to Enqueue, and the base AppendAsync receives the token ct that
        // the runner supplies.
        return _runner is not null
            ? new ValueTask<JsonContainerPosition>(_runner.Enqueue(ct => _baseWriter
                .AppendAsync(value, valueType, serializerOptions, ct).AsTask(), cancellationToken))
            : _baseWriter.AppendAsync(value, valueType, serializerOptions, cancellationToken);
    }

    public ValueTask DisposeAsync()
    {
        return _runner?.DisposeAsync() ?? ValueTask.CompletedTask;
    }
}
