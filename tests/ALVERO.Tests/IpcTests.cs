/*
 * Tests parent pipes that start a SetcChild process and exchange typed requests with it. The
 * records are the messages the child handles: Sum gets a SumResult, Boom makes the handler fail,
 * and Die makes the child exit while handling the request. The tests cover a normal reply, an
 * unsupported convention and a handler failure. They also check that the child exits once the pipe
 * is closed, and that the resettable pipe starts a new child after the old one dies, or gives up.
 */
using System.Diagnostics;
using PelteVia.SeTC;
using PelteVia.SeTC.IPC;
using PelteVia.SeTC.IPC.Options;
using Xunit;

namespace ALVERO.Tests;

public class IpcTests
{
    public record Sum(int Left, int Right);
    public record SumResult(int Total);
    public record Boom;
    public record Die;

    // tests/SetcChild, built beside this project (a ProjectReference that references no assembly).
    static ParentProcessSetcPipeOptions Child(Action<ParentProcessSetcPipeOptions>? configure = null) =>
        new(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory.Replace("ALVERO.Tests", "SetcChild"), "SetcChild.dll")]) { Environment = { ["LOGX"] = TestAlvero.NewLogFile() } }, configure);

    [Fact]
    public async Task Parent_GetsTypedReply_UnsupportedAndHandlerFailures()
    {
        await using var pipe = new ParentProcessSetcPipe(Child());

        Assert.Equal(5, (await pipe.SendAsync<SumResult>(new Sum(2, 3))).Total);
        var unsupported = await Assert.ThrowsAsync<SetcUnsupportedRequestException>(() => pipe.SendAsync<SumResult>(new Sum(1, 1), convention: "Nope"));
        Assert.Equal("Nope", unsupported.Convention);
        var failed = await Assert.ThrowsAsync<SetcRequestFailedException>(() => pipe.SendAsync<SumResult>(new Boom()));
        Assert.Equal("boom", failed.Message);
    }

    [Fact]
    public async Task ClosingParentPipe_EndsChild()
    {
        // With an infinite kill timeout the pipe never kills the child, so the child must exit by
        // itself once the pipe closes.
        await using var pipe = new ParentProcessSetcPipe(Child(o => o.ProcessKillTimeout = Timeout.InfiniteTimeSpan));
        // A separate Process handle keeps the child observable after the pipe is disposed.
        using var child = Process.GetProcessById(pipe.ChildProcess.Id);
        await pipe.SendAsync<SumResult>(new Sum(1, 1));

        await pipe.DisposeAsync();
        await child.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
    }

    [Fact]
    public async Task Resettable_StartsNewChild_AfterTheFirstDied()
    {
        await using var pipe = new ResettableParentProcessSetcPipe(Child());
        Assert.Equal(2, (await pipe.SendAsync<SumResult>(new Sum(1, 1))).Total);
        var first = pipe.Current.ChildProcess;
        var firstId = first.Id;

        // The first child is killed and awaited before the next send. The reply must then come
        // from a new child with a different process id.
        first.Kill();
        await first.WaitForExitAsync();
        Assert.Equal(3, (await pipe.SendAsync<SumResult>(new Sum(1, 2))).Total);
        Assert.NotEqual(firstId, pipe.Current.ChildProcess.Id);
    }

    [Fact]
    public async Task Resettable_GivesUp_WhenEveryNewChildDiesOnTheRequest()
    {
        await using var pipe = new ResettableParentProcessSetcPipe(Child());

        // The request must fail within 30 seconds with the pipe's own error, not a timeout. The
        // pipe must still serve a normal request afterwards.
        var failure = await Record.ExceptionAsync(() => pipe.SendAsync<SumResult>(new Die()).WaitAsync(TimeSpan.FromSeconds(30)));
        Assert.NotNull(failure);
        Assert.IsNotType<TimeoutException>(failure);
        Assert.Equal(2, (await pipe.SendAsync<SumResult>(new Sum(1, 1))).Total);
    }
}
