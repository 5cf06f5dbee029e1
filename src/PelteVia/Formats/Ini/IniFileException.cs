using PelteVia.IO;

namespace PelteVia.Formats.Ini;

/// <summary>
/// Eccezione che viene detta quando si presenta un problema nella gestione del file INI.
/// </summary>
public class IniFileException : Exception
{
    /// <summary>
    /// Set through Source; while it is null, Source is built from the path, section and key.
    /// </summary>
    private String? _userSource;

    /// <inheritdoc />
    public IniFileException( String message, Exception innerException = null )
        : base( message, innerException )
    {
    }

    /// <inheritdoc />
    public override String Message => base.Message + " (" + GetSourceCore() + ")";
    /// <summary>
    /// Gets the path of the document that had an exception.
    /// </summary>
    public PathString? Path { get; init; }
    /// <summary>
    /// Gets the name of the section in witch the key is defined, when the error is tied to a <see cref="KeyName"/> value.
    /// </summary>
    public String? SectionName { get; init; }
    /// <summary>
    /// Gets the name of the key that has caused the error.
    /// </summary>
    public String? KeyName { get; init; }
    /// <inheritdoc />
    public override String Source
    {
        get
        {
            return this._userSource ?? GetSourceCore();
        }
        set
        {
            this._userSource = value;
        }
    }

    /// <summary>
    /// Uses the most specific details set: key, then section, then path. With none of them it falls
    /// back to the default Source of the exception.
    /// </summary>
    private String GetSourceCore() =>
        this.KeyName is { } key
            ? $"sezione: {this.SectionName}, voce: {key}, file: {this.Path}"
            : this.SectionName is { } section
                ? $"sezione: {section}, file: {this.Path}"
                : this.Path is { } path
                    ? path.ToString()
                    : base.Source;
}
