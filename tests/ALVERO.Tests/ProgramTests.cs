/*
 * Runs the built program as a child process through TestAlvero against the sample install and
 * checks its boot, migration and backup conventions over SeTC. The collection attribute ties the
 * tests to TestEvoRoot, whose static constructor lays the install and sets the environment before
 * any child starts. BootInfoAsync starts a fresh child on each call, so calling it twice compares
 * two separate starts.
 */
using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;
using PelteVia.SeTC;
using Xunit;
using static ALVERO.Tests.TestAlvero;

namespace ALVERO.Tests;

/// <summary>
/// Tests in one xUnit collection run one at a time, which they need because they share one install
/// and its Firebird databases.
/// </summary>
[Collection(nameof(TestEvoRoot))]
public class ProgramTests
{

    /// <summary>
    /// Counts the rows in RDB$RELATIONS, which holds both tables and views, whose name begins with
    /// the prefix. The database is an alias or path that is passed to ConnectionStringFor.
    /// </summary>
    private static int CountTables(string database, string prefix)
    {
        using var connection = new FbConnection(TestFirebird.ConnectionStringFor(database));
        connection.Open();
        using var command = new FbCommand($"SELECT COUNT(*) FROM RDB$RELATIONS WHERE RDB$RELATION_NAME STARTING WITH '{prefix}'", connection);
        return Convert.ToInt32(command.ExecuteScalar());
    }

    private static async Task<JsonElement> BootInfoAsync()
    {
        await using var alvero = new TestAlvero(("EvoAnno", "1"));
        // PreBoot must succeed with no reply body before GetBootInfo is asked.
        Assert.Null(await alvero.SendAsync(Boot + "PreBoot", PreBoot));
        return (await alvero.SendAsync(Boot + "GetBootInfo")).Value;
    }

    [Fact]
    public async Task GetBootInfo_BootsAndMigrates_WithTheSameGuidsOnEveryStart()
    {
        var first = await BootInfoAsync();
        var second = await BootInfoAsync();

        // Each GUID must be non-empty and the same on both starts, so it persists between runs
        // instead of being made anew.
        foreach (var guid in new[] { "directoryGuid", "machineGuid", "databaseGuid" })
        {
            Assert.NotEqual(Guid.Empty, first.GetProperty(guid).GetGuid());
            Assert.Equal(first.GetProperty(guid).GetGuid(), second.GetProperty(guid).GetGuid());
        }
        Assert.Equal("0.7.5", first.GetProperty("alveroVersion").GetString());
        var metabase = first.GetProperty("alveroMetabasePath").GetString();
        Assert.Equal(Path.Combine(TestEvoRoot.Root, "Az0", "Dati", "ALVERO.fdb"), metabase);
        Assert.True(File.Exists(metabase));
        // The commerce and Woo tables and views, in the company database and in the year's.
        Assert.Equal(2, CountTables("Az0Dati", "QEWH_E2C_"));
        Assert.Equal(2, CountTables("Az0Anno1", "QEWH_E2C_"));
        Assert.Equal(5, CountTables("Az0Anno1", "ALVERO_E2C_"));
    }

    [Fact]
    public async Task Backup_Restore_AndFailuresKeepTheProgramServing()
    {
        var dump = Path.Combine(TestEvoRoot.Root, "Az0", "Dati", "ALVERO.gz");
        await using var alvero = new TestAlvero();

        // PreBackup leaves the ALVERO.gz dump and PostRestore removes it. A second PostRestore,
        // with no dump left, must fail, and the requests after it show the child still answers.
        await alvero.SendAsync(Backup + "PreBackup");
        Assert.True(File.Exists(dump));
        await alvero.SendAsync(Backup + "PostRestore");
        Assert.False(File.Exists(dump));

        await Assert.ThrowsAsync<SetcRequestFailedException>(() => alvero.SendAsync(Backup + "PostRestore"));
        var unsupported = await Assert.ThrowsAsync<SetcUnsupportedRequestException>(() => alvero.SendAsync("ALVERO.Nope"));
        Assert.Equal("ALVERO.Nope", unsupported.Convention);
        Assert.Contains(Boot + "GetBootInfo", (await alvero.SendAsync("SetcRemoteConventionsReq")).Value.GetProperty("conventions").EnumerateArray().Select(c => c.GetString()));

        // A separate Process handle is taken before disposal, so the exit can still be awaited
        // once the pipe is gone. WaitAsync throws after 30 seconds, which fails the test.
        using var child = System.Diagnostics.Process.GetProcessById(alvero.Pipe.ChildProcess.Id);
        await alvero.DisposeAsync();
        await child.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
    }
}
