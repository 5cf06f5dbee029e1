/*
 * Checks two logging pieces: LoggedHttpClient records a real HTTP exchange into a HAR file, and
 * the console logger added by AddEvoConsole writes only to stderr. The first test serves one
 * request from an HttpListener on a free loopback port and reads the written HAR JSON back. The
 * second swaps Console.Out and Console.Error for StringWriters and puts the originals back in a
 * finally block.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Logging.Console;
using PelteVia.Logging;
using PelteVia.Net.Http;
using Xunit;

namespace ALVERO.Tests;

public class LoggingTests
{
    [Fact]
    public async Task LoggedHttpClient_ArchivesExchangeInHar()
    {
        // Binding to port 0 lets the OS choose a free port; it is read and released so
        // HttpListener can take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Answers exactly one request in the background with a 201 and a small JSON body, then
        // closes the response so the client sees the end of the body.
        var serve = Task.Run(async () =>
        {
            var ctx = await listener.GetContextAsync();
            ctx.Response.StatusCode = 201;
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync("{\"ok\":true}"u8.ToArray());
            ctx.Response.Close();
        });
        var url = $"http://127.0.0.1:{port}/items?q=1";
        var har = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.har");

        // The HAR file is only read after this block, so the entry must be on disk once the
        // client's asynchronous disposal has finished.
        await using (var client = new LoggedHttpClient(new LoggedHttpClientOptions(NullLogger.Instance, har)))
        {
            using var rsp = await client.PostAsync(url, new StringContent("hello"));
            Assert.Equal("{\"ok\":true}", await rsp.Content.ReadAsStringAsync());
        }
        // Awaiting the server task surfaces any exception the listener threw.
        await serve;

        // The file is deleted before the assertions, so a failing assertion still leaves nothing
        // in the temp folder.
        var entry = JsonDocument.Parse(File.ReadAllText(har)).RootElement.GetProperty("log").GetProperty("entries")[0];
        File.Delete(har);
        Assert.Equal("POST", entry.GetProperty("request").GetProperty("method").GetString());
        Assert.Equal(url, entry.GetProperty("request").GetProperty("url").GetString());
        Assert.Equal("hello", entry.GetProperty("request").GetProperty("postData").GetProperty("text").GetString());
        Assert.Equal(201, entry.GetProperty("response").GetProperty("status").GetInt32());
        Assert.Equal("{\"ok\":true}", entry.GetProperty("response").GetProperty("content").GetProperty("text").GetString());
    }

    [Fact]
    public void EvoConsole_WritesToStderrOnly()
    {
        var (stdout, stderr) = (new StringWriter(), new StringWriter());
        var (oldOut, oldErr) = (Console.Out, Console.Error);
        Console.SetOut(stdout);
        Console.SetError(stderr);
        try
        {
            // Colors are off so the captured text has no escape codes for the substring checks.
            // Disposing the factory inside the try lets the logger finish writing while stderr
            // still points at the StringWriter.
            using var factory = LoggerFactory.Create(b => b.AddEvoConsole(o => o.ColorBehavior = LoggerColorBehavior.Disabled));
            factory.CreateLogger("Cat").LogInformation("ciao {N}", 1);
        }
        finally
        {
            Console.SetOut(oldOut);
            Console.SetError(oldErr);
        }
        Assert.Contains("[I]", stderr.ToString());
        Assert.Contains("[Cat] ciao 1", stderr.ToString());
        // The child program's stdout carries SeTC traffic, so any log line there would mix with
        // it.
        Assert.Equal("", stdout.ToString());
    }
}
