namespace PelteVia.Net.Http;

/// <summary>
/// The "creator" block of the archive log: the program that wrote it.
/// </summary>
public sealed record HarCreatorInfo(string Name, string Version, string? Comment = null)
{
    public static HarCreatorInfo Default { get; } = new(
        typeof(HarCreatorInfo).Assembly.GetName().Name ?? "PelteVia",
        typeof(HarCreatorInfo).Assembly.GetName().Version?.ToString() ?? "0.0");
}
