/*
 * Boot reply record holding three identifier strings, the metabase path and a version string. The
 * version is empty when the caller leaves it out.
 */
#nullable enable



namespace ALVERO.Bootstrap.Internals;

record AlveroBootInfo
{
    /// <summary>
    /// Values are stored as given. Nothing checks for null or format, even with nullable
    /// annotations on.
    /// </summary>
    public AlveroBootInfo(
        string directoryGuid,
        string machineGuid,
        string databaseGuid,
        string alveroMetabasePath,
        string alveroVersion = "")
    {
        DirectoryGuid   = directoryGuid;
        MachineGuid     = machineGuid;
        DatabaseGuid    = databaseGuid;
        AlveroMetabasePath = alveroMetabasePath;
        AlveroVersion      = alveroVersion;
    }

    public string DirectoryGuid { get; init; }

    public string MachineGuid { get; init; }

    public string DatabaseGuid { get; init; }

    public string AlveroMetabasePath { get; init; }

    public string AlveroVersion { get; init; }
}
