/*
 * Exercises SetcPipe over in-memory System.IO.Pipelines pipes, with no child process. Served maps
 * Sum to SumResult and throws when Left is negative. Connect crosses two pipes so that each
 * SetcPipe's output is the other's input. The tests cover typed replies and remote failures, the
 * JSON-lines wire format, and closing when input ends.
 */
using System.IO.Pipelines;
using PelteVia.SeTC;
using PelteVia.SeTC.Options;
using Xunit;

namespace ALVERO.Tests;

public class SetcTests
{
    public record Sum(int Left, int Right);
    public record SumResult(int Total);

    /// <summary>
    /// With PrivateExceptions on, the failure sent back must not carry the exception's message.
    /// </summary>
    static SetcPipeOptions Served(bool privateExceptions = false) => new SetcPipeOptions { PrivateExceptions = privateExceptions }
        .Map<Sum, SumResult>((req, _) => req.Left < 0
            ? throw new InvalidOperationException("negativo")
            : Task.FromResult(new SumResult(req.Left + req.Right)));

    static (SetcPipe client, SetcPipe server) Connect(SetcPipeOptions served)
    {
        // up carries client-to-server traffic and down carries server-to-client traffic.
        Pipe up = new(), down = new();
        return (new SetcPipe(new SetcPipeOptions(), down.Reader.AsStream(), up.Writer.AsStream()),
                new SetcPipe(served, up.Reader.AsStream(), down.Writer.AsStream()));
    }

    [Fact]
    public async Task Request_GetsTypedReply_OrFailure()
    {
        var (client, server) = Connect(Served());

        // With no convention given, the request type's name, Sum, is the convention, and it
        // appears among the server's remote conventions.
        Assert.Equal(5, (await client.SendAsync<SumResult>(new Sum(2, 3))).Total);
        Assert.Contains("Sum", await client.GetRemoteConventionsAsync());
        // A convention the server never mapped fails with SetcUnsupportedRequestException, which
        // carries the name.
        var unsupported = await Assert.ThrowsAsync<SetcUnsupportedRequestException>(() => client.SendAsync<SumResult>("x", convention: "Nope"));
        Assert.Equal("Nope", unsupported.Convention);
        var failed = await Assert.ThrowsAsync<SetcRequestFailedException>(() => client.SendAsync<SumResult>(new Sum(-1, 0)));
        Assert.Equal("negativo", failed.Message);

        // A second crossed pair whose server side is left unused.
        var (priv, _) = Connect(Served(privateExceptions: true));
        failed = await Assert.ThrowsAsync<SetcRequestFailedException>(() => priv.SendAsync<SumResult>(new Sum(-1, 0)));
        Assert.DoesNotContain("negativo", failed.ToString());
    }

    [Fact]
    public async Task Wire_IsJsonLines_AndEndOfInputCloses()
    {
        Pipe up = new(), down = new();
        var server = new SetcPipe(Served(), up.Reader.AsStream(), down.Writer.AsStream());
        var input = new StreamWriter(up.Writer.AsStream()) { AutoFlush = true };
        var output = new StreamReader(down.Reader.AsStream());

        // Each line is a JSON object: "$setc.req" holds a request id, and one property named after
        // the convention holds the camel-cased body. The reply echoes id 7 under "$setc.ok" with
        // SumResult's total, 2 + 3 = 5.
        await input.WriteLineAsync("""{"$setc.req":7,"Sum":{"left":2,"right":3}}""");
        Assert.Equal("""{"$setc.ok":7,"SumResult":{"total":5}}""", await output.ReadLineAsync());
        // An unmapped convention gets "$setc.fail" with the same id, 8, and an $UnsupportedRequest
        // marker.
        await input.WriteLineAsync("""{"$setc.req":8,"Nope":{}}""");
        var fail = await output.ReadLineAsync();
        Assert.StartsWith("""{"$setc.fail":8,""", fail);
        Assert.Contains("$UnsupportedRequest", fail);

        // After an empty line the server must close within five seconds.
        await input.WriteLineAsync();
        await server.WhenClosed().WaitAsync(TimeSpan.FromSeconds(5));
        Assert.True(server.IsClosed);
    }

    [Fact]
    public async Task EndOfInput_ClosesPipe_AndFailsPendingRequests()
    {
        Pipe up = new(), down = new();
        var client = new SetcPipe(new SetcPipeOptions(), down.Reader.AsStream(), up.Writer.AsStream());
        // Nothing reads up, so this request stays pending until the pipe closes.
        var pending = client.SendAsync<SumResult>(new Sum(1, 1));

        // Completing down's writer ends the client's input, and the pending request must then fail
        // with SetcPipeClosedException.
        await down.Writer.CompleteAsync();
        await client.WhenClosed().WaitAsync(TimeSpan.FromSeconds(5));
        await Assert.ThrowsAsync<SetcPipeClosedException>(() => pending);
    }
}
