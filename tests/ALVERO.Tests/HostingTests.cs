/*
 * Tests two behaviours of AppBuilder. A hosted service that fails must be reported through the
 * AppServiceException event, and the host must then stop. When the LOGX environment variable names
 * a file, log entries must be written to a SQLite database in that file, together with the
 * session, scope, exception and structured data.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using PelteVia.Extensions.Hosting;
using Xunit;

namespace ALVERO.Tests;

public class HostingTests
{
    /// <summary>
    /// Task.Yield makes the exception come after ExecuteAsync has already returned its task. The
    /// failure therefore happens while the service is running, not during startup.
    /// </summary>
    private sealed class Failing : BackgroundService
    {
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            await Task.Yield();
            throw new InvalidOperationException("boom");
        }
    }

    [Fact]
    public async Task AppBuilder_FailingServiceRaisesAppServiceExceptionAndStops()
    {
        var builder = new AppBuilder(Array.Empty<string>());
        Exception? seen = null;
        builder.AppServiceException += (_, e) => seen = e.Exception;
        builder.Services.AddHostedService<Failing>();
        using var host = builder.Build();
        // The 30-second bound fails the test instead of hanging it if the host does not stop after
        // the failure.
        await host.RunAsync().WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal("boom", Assert.IsType<InvalidOperationException>(seen).Message);
    }

    [Fact]
    public void AppBuilder_RelationalLogStoresEntryWithException()
    {
        var file = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.logx");
        // The previous LOGX value is saved and restored in finally, so other tests do not write to
        // this file.
        var old = Environment.GetEnvironmentVariable("LOGX");
        Environment.SetEnvironmentVariable("LOGX", file);
        try
        {
            // The host is disposed before the file is read. The closed-session check in the query
            // shows that disposing the host closes the log session.
            using (var host = new AppBuilder(Array.Empty<string>()).Build())
            {
                var log = host.Services.GetRequiredService<ILogger<HostingTests>>();
                using (log.BeginScope("Op"))
                    log.LogError(new InvalidOperationException("boom"), "failed {Id}", 7);
            }

            // Pooling=False releases the file handle when the connection is disposed, so
            // File.Delete in finally can remove the file.
            using var db = new SqliteConnection($"Data Source={file};Pooling=False");
            db.Open();
            using var cmd = db.CreateCommand();
            cmd.CommandText = """
                SELECT e.level, e.message, x.classFqdn, x.message, d.data, c.name, s.closed IS NOT NULL FROM entries e
                JOIN sessions s ON s.id = e.idSession JOIN exceptions x ON x.id = e.idEx JOIN entryData d ON d.idEntry = e.id AND d.key = 'Id'
                JOIN entryScopes c ON c.idSession = e.idSession AND c.id = e.idScope
                """;
            using var r = cmd.ExecuteReader();
            Assert.True(r.Read());
            // Level 4 is LogLevel.Error. The "Id" value is stored as an 8-byte blob and decoded
            // with BitConverter.
            Assert.Equal((4L, "failed 7", "System.InvalidOperationException", "boom", 7L, "Op", true),
                (r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3), BitConverter.ToInt64((byte[])r[4]), r.GetString(5), r.GetBoolean(6)));
            // The log must hold exactly one entry.
            Assert.False(r.Read());
        }
        finally
        {
            Environment.SetEnvironmentVariable("LOGX", old);
            File.Delete(file);
        }
    }
}
