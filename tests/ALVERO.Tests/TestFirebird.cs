using FirebirdSql.Data.FirebirdClient;

namespace ALVERO.Tests;

/// <summary>
/// A new database on the Firebird server on 127.0.0.1 (started by stubs/firebird.sh), in a
/// temporary folder the server can write to; dropped on dispose.
/// </summary>
internal sealed class TestFirebird : IDisposable
{
    public static string Password => Environment.GetEnvironmentVariable("EvoFbSrvPassword") ?? "masterkey";

    // As the program does before its first connection: Firebird's client maps charsets such as
    // WIN1252 only to the encodings registered when it first loads them.
    static TestFirebird() => System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

    public TestFirebird()
    {
        Folder = Directory.CreateTempSubdirectory("alvero-fb-").FullName;
        File.SetUnixFileMode(Folder, (UnixFileMode)0x1FF);
        ConnectionString = ConnectionStringFor(Path.Combine(Folder, "TEST.FDB"));
        FbConnection.CreateDatabase(ConnectionString, pageSize: 8192, forcedWrites: false);
    }

    public string Folder { get; }
    public string ConnectionString { get; }

    public static string ConnectionStringFor(string database) => new FbConnectionStringBuilder
    {
        DataSource = "127.0.0.1", Port = 3050, Database = database, UserID = "SYSDBA",
        Password = Password, Charset = "UTF8", Pooling = false
    }.ToString();

    public FbConnection Open()
    {
        var connection = new FbConnection(ConnectionString);
        connection.Open();
        return connection;
    }

    public object? Scalar(string sql)
    {
        using var connection = Open();
        using var command = new FbCommand(sql, connection);
        return command.ExecuteScalar();
    }

    public void Execute(string sql)
    {
        using var connection = Open();
        using var command = new FbCommand(sql, connection);
        command.ExecuteNonQuery();
    }

    public void Dispose()
    {
        FbConnection.ClearAllPools();
        try { FbConnection.DropDatabase(ConnectionString); } catch (FbException) { }
        Directory.Delete(Folder, true);
    }
}
