namespace ALVERO.CalvoVo.Model;

/// <summary>
/// EvoGuid is private and reaches callers only through Slug. Because the slug also carries
/// LastWriteTimeUtc, RemoteName changes whenever the file is rewritten. FileInfo compares by
/// reference, so two records for the same path with separate FileInfo instances are not equal.
/// </summary>
public sealed record EvoImageFile(System.Guid EvoGuid, FileInfo File)
{
    /// <summary>
    ///     Un'immagine.
    /// </summary>
    public FileInfo File { get; init; } = File;

    /// <summary>
    ///     GUID Evo per la categoria o articolo proprietario di questa immagine.
    /// </summary>
    private System.Guid EvoGuid { get; } = EvoGuid;

    /// <summary>
    ///     Permette di ottenere dati dal nome immagine Evo (EvoGuid, Name e LastWriteTimeUtc).
    /// </summary>
    public EvoImageSlug Slug => new(EvoGuid, Path.GetFileNameWithoutExtension(File.Name), File.LastWriteTimeUtc);

    /// <summary>
    ///     Nome di questa immagine.
    /// </summary>
    public string RemoteName => Slug + File.Extension;

    /// <summary>
    ///     Lunghezza del file (<see cref="FileInfo.Length"/>).
    /// </summary>
    public long Length => File.Length;

    /// <summary>
    ///     Tipo MIME del file.
    /// </summary>
    public string? MimeType => File.Extension.ToLowerInvariant() switch {
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".png" => "image/png",
        ".bmp" => "image/bmp",
        _ => null
    };

    /// <summary>
    /// Opens a new stream on each call, and the caller must dispose it.
    /// </summary>
    public Stream OpenRead() => File.OpenRead();

    public override string ToString() => RemoteName;
}
