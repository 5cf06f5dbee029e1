/*
 * Unit tests of the PelteVia utility library. They cover path joining, an object pool with a size
 * cap, a scoped swappable service resolved from two threads at once, WhenAll exception policies,
 * the attempt limit of a retry context, INI file writes and JSON round-tripping of an exception.
 * Each test is self-contained, and the two file-based tests use random temp files deleted in
 * finally.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using PelteVia.Extensions.DependencyInjection;
using PelteVia.Formats.Ini;
using PelteVia.IO;
using PelteVia.Resilience;
using PelteVia.Reusability;
using PelteVia.RPC.Json;
using PelteVia.Threading;
using Xunit;

namespace ALVERO.Tests;

public class PelteViaTests
{
    [Fact]
    public void PathString_JoinsAndWalksUp()
    {
        // The / operator appends one segment, giving four in all. The expected value is built with
        // Path.Join so the separator matches the running OS.
        var path = new PathString("/srv", "evo") / "Az0" / "Dati";

        Assert.Equal(Path.Join("/srv", "evo", "Az0", "Dati"), (string)path);
        Assert.Equal("Dati", path.GetFileName());
        // Parent is nullable; here it holds the first three segments.
        Assert.Equal(Path.Join("/srv", "evo", "Az0"), path.Parent!.Value.AsString);
        // The == operator accepts a plain string on its right side.
        Assert.True(path == Path.Join("/srv", "evo", "Az0", "Dati"));
    }

    [Fact]
    public void Pool_HandsBackReturnedInstance_AndDropsPastMaxSize()
    {
        var dropped = new List<object>();
        // MaxSize = 1 lets the pool keep a single returned instance; the factory makes a new
        // object whenever the pool is empty.
        var pool = new ReusableObjectPool<object>(_ => new object()) { MaxSize = 1 };
        pool.OnInstanceDropped = (_, instance) => dropped.Add(instance);

        var first = pool.Acquire().Instance;
        var second = pool.Acquire().Instance;
        // The first return fills the single slot and yields true. The second finds the slot full,
        // yields false and passes that instance to OnInstanceDropped.
        Assert.True(pool.Return(first));
        Assert.False(pool.Return(second));

        // Acquire now hands back the kept instance instead of calling the factory.
        Assert.Same(first, pool.Acquire().Instance);
        Assert.Equal([second], dropped);
    }

    [Fact]
    public async Task Swappable_FirstResolvesAtOnce_ShareOneLiveValue()
    {
        // Both resolutions find the heap empty and run the factory before either stores its value.
        using var barrier = new Barrier(2);
        var services = new ServiceCollection();
        // The barrier makes each of the two resolving threads wait inside the factory until the
        // other arrives. If that takes longer than ten seconds, the factory returns null.
        services.AddSwappableScoped(_ => barrier.SignalAndWait(TimeSpan.FromSeconds(10)) ? new MemoryStream() : null!);
        using var provider = services.BuildServiceProvider();
        using var scope = provider.CreateScope();

        // Two parallel resolutions from the same scope.
        var streams = await Task.WhenAll(Enumerable.Range(0, 2).Select(_ => Task.Run(() => scope.ServiceProvider.GetRequiredService<MemoryStream>())));

        // Both callers get the same instance, and it is still readable, so the shared stream was
        // not disposed.
        Assert.Same(streams[0], streams[1]);
        Assert.True(streams[0].CanRead);
    }

    [Fact]
    public async Task WhenAll_FollowsItsExceptionPolicy()
    {
        // A local function, so each assertion gets fresh tasks: two faulted with different
        // exception types and one completed.
        Task[] Tasks() => [Task.FromException(new InvalidOperationException("a")), Task.CompletedTask, Task.FromException(new TimeoutException("b"))];

        // Suppress completes without throwing, although two of the tasks failed.
        await Tasks().WhenAll(WhenAllExceptionPolicy.Suppress);
        await Assert.ThrowsAsync<InvalidOperationException>(() => Tasks().WhenAll(WhenAllExceptionPolicy.ThrowFirst));
        // ThrowStrictAggregate wraps both failures in one AggregateException.
        var aggregate = await Assert.ThrowsAsync<AggregateException>(() => Tasks().WhenAll(WhenAllExceptionPolicy.ThrowStrictAggregate));
        Assert.Equal(2, aggregate.InnerExceptions.Count);
        // With a single fault among the tasks, ThrowSingleOrAggregate throws that exception
        // unwrapped, whereas ThrowStrictAggregate in the next assertion wraps even a single fault.
        await Assert.ThrowsAsync<TimeoutException>(() => new[] { Tasks()[2] }.Append(Task.CompletedTask).WhenAll(WhenAllExceptionPolicy.ThrowSingleOrAggregate));
        await Assert.ThrowsAsync<AggregateException>(() => new[] { Tasks()[2] }.WhenAll(WhenAllExceptionPolicy.ThrowStrictAggregate));
    }

    [Fact]
    public async Task RetryContext_StopsAtMaxAttempts()
    {
        // maxAttempts: 3 caps the total number of calls, the first call included.
        using var retry = AsyncRetryContext.Rent(maxAttempts: 3);
        var attempts = 0;

        // The action throws on every call and the second callback returns true each time, so only
        // the attempt cap ends the loop, and the last exception reaches the caller.
        var ex = await Assert.ThrowsAsync<TimeoutException>(async () =>
            await retry.InvokeAsync((_, _) => { attempts++; throw new TimeoutException(); }, (_, _) => new LibValueTask<bool>(true)));

        Assert.Equal(3, attempts);
        // Once all attempts are used, the context refuses to begin another one.
        Assert.False(retry.BeginAttempt(out _));
    }

    [Fact]
    public void IniFile_WrittenValueReadsBack()
    {
        var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".ini");
        try
        {
            // The write is saved by Flush; the file check that follows shows the key=value form on
            // disk.
            var ini = new IniFile(path);
            ini.Write("PECRicezione", "SMTP", "127.0.0.1");
            ini.Flush();

            Assert.Contains("SMTP=127.0.0.1", File.ReadAllText(path));
            // A second IniFile on the same path reads back what the first one flushed.
            Assert.Equal("127.0.0.1", new IniFile(path).Read("PECRicezione", "SMTP").AsString);

            // Auto flush also saves a value that replaces another.
            ini.Write("PECRicezione", "SMTP", "127.0.0.2");
            // No Flush precedes this read, and a fresh IniFile reads the file, so the replaced
            // value must already be on disk.
            Assert.Equal("127.0.0.2", new IniFile(path).Read("PECRicezione", "SMTP").AsString);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void JsonInterpolatedException_SurvivesRoundTrip()
    {
        // The exception converts implicitly to a JsonInterpolatedException.
        JsonInterpolatedException jex = new ArgumentNullException("name", "manca il nome")!;

        var back = JsonSerializer.Deserialize<JsonInterpolatedException>(jex.ToJson())!;

        Assert.Equal(jex.Message, back.Message);
        // After the round trip the type is known only by its full name, yet IsClassInHierarchy
        // still recognizes ArgumentException as a base type.
        Assert.Equal(typeof(ArgumentNullException).FullName, back.FullClassName);
        Assert.True(back.IsClassInHierarchy<ArgumentException>());
    }
}
