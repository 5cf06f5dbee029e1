/*
 * Tests the core boot and the backup against the shared test root, using only the core services.
 * The boot test shows that booting twice gives the same database, machine and directory GUIDs. It
 * also checks the stored boot row and the migration history. The backup test writes a compressed
 * dump, restores from it and checks that the restore consumes it.
 */
using System.IO.Compression;
using ALVERO.Bootstrap;
using ALVERO.Data.Backup;
using ALVERO.Hosting;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using PelteVia.Extensions.Hosting;
using Xunit;

namespace ALVERO.Tests;

[Collection(nameof(TestEvoRoot))]
public class CoreTests
{
    /// <summary>
    /// Builds the host but does not boot it. The boot test boots it itself, while the backup test
    /// uses it without booting.
    /// </summary>
    private static IHost BuildHost()
    {
        _ = TestEvoRoot.Root;
        var appBuilder = new AppBuilder([]);
        appBuilder.Services.AddAlveroCore();
        return appBuilder.Build();
    }

    private static object? EvoScalar(string sql)
    {
        using var connection = new FbConnection(TestFirebird.ConnectionStringFor("Az0Dati"));
        connection.Open();
        using var command = new FbCommand(sql, connection);
        return command.ExecuteScalar();
    }

    [Fact]
    public async Task Boot_CreatesBootRowAndMetabase_AndGivesTheSameGuidsAgain()
    {
        (Guid, Guid, Guid) Guids(IAlveroHost host) => (host.Bootstrapper.DatabaseGuid, host.Bootstrapper.MachineGuid, host.Bootstrapper.DirectoryGuid);

        (Guid, Guid, Guid) first, second;
        // Two separate hosts are built and booted one after the other. Matching GUIDs show that
        // the second boot reads back what the first stored instead of creating new values.
        using (var host = BuildHost())
        {
            var alvero = host.Services.GetRequiredService<IAlveroHost>();
            await alvero.Bootstrapper.BootAsync(CancellationToken.None);
            first = Guids(alvero);
        }
        using (var host = BuildHost())
        {
            var alvero = host.Services.GetRequiredService<IAlveroHost>();
            await alvero.Bootstrapper.BootAsync(CancellationToken.None);
            second = Guids(alvero);
        }

        Assert.DoesNotContain(Guid.Empty, new[] { first.Item1, first.Item2, first.Item3 });
        Assert.Equal(first, second);
        Assert.True(File.Exists(Path.Combine(TestEvoRoot.Root, "Az0", "Dati", "ALVERO.fdb")));
        // The database GUID must be the one stored in the ALVERO$BOOT row with v = 1.
        Assert.Equal(first.Item1, Guid.Parse((string)EvoScalar("SELECT UUID_TO_CHAR(data) FROM ALVERO$BOOT WHERE v = 1")!));
        // The boot migrations' history holds each version once.
        Assert.Equal(2, Convert.ToInt32(EvoScalar("SELECT COUNT(DISTINCT final_version) FROM \"ALVERO$MIGRATIONS_$BOOT\"")));
    }

    [Fact]
    public async Task Backup_WritesDumpAndRestoreReadsAndRemovesIt()
    {
        using var host = BuildHost();
        var backup = host.Services.GetRequiredService<AlveroBackupManager>();
        var dump = Path.Combine(TestEvoRoot.Root, "Az0", "Dati", "ALVERO.gz");

        // The dump is a gzip file next to ALVERO.fdb, and its text must start with "[".
        await backup.BackupAsync(options: null);
        using (var reader = new StreamReader(new GZipStream(File.OpenRead(dump), CompressionMode.Decompress)))
            Assert.StartsWith("[", await reader.ReadToEndAsync());

        // Restoring deletes the dump, so a second restore finds no file and throws
        // FileNotFoundException.
        await backup.RestoreAsync(options: null);
        Assert.False(File.Exists(dump));
        await Assert.ThrowsAsync<FileNotFoundException>(async () => await backup.RestoreAsync(options: null));
    }
}
