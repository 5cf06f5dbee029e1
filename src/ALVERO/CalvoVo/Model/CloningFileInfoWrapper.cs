namespace ALVERO.CalvoVo.Model;

/// <summary>
/// An image file of another database's catalogue: as a <see cref="FileInfo"/> it is a copy in a
/// temporary folder of that database, so its slug and remote name are those of the copy, not of the
/// original.
/// </summary>
public sealed class CloningFileInfoWrapper(FileInfo source, Guid databaseGuid)
{
    public FileInfo Source { get; } = source;
    public Guid DatabaseGuid { get; } = databaseGuid;

    /// <summary>
    /// Copies the file (keeping its time stamp) the first time it is needed.
    /// </summary>
    public FileInfo Clone()
    {
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ALVERO", DatabaseGuid.ToString("N")));
        var copy = new FileInfo(Path.Combine(folder.FullName, Source.Name));
        if (!copy.Exists || copy.LastWriteTimeUtc != Source.LastWriteTimeUtc)
        {
            Source.CopyTo(copy.FullName, overwrite: true);
            copy.LastWriteTimeUtc = Source.LastWriteTimeUtc;
            copy.Refresh();
        }
        return copy;
    }

    public static implicit operator FileInfo(CloningFileInfoWrapper wrapper) => wrapper.Clone();
}
