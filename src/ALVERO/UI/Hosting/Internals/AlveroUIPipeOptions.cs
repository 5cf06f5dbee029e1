using PelteVia.IO;
using PelteVia.SeTC;
using PelteVia.SeTC.IPC.Options;
using System.Diagnostics;
using System.Text;

namespace ALVERO.UI.Hosting.Internals;

internal record AlveroUIPipeOptions : ParentProcessSetcPipeOptions
{
    private AlveroUIPipeOptions() : base(new ProcessStartInfo(BinPath))
    {
    }

    internal const string BinName = "ALVERO.UI.exe";

    public static PathString BinPath { get; }
    public static AlveroUIPipeOptions Instance { get; }

    /// <summary>
    /// Runs once per process, so later changes to the AlveroUIBin variable are not seen.
    /// </summary>
    static AlveroUIPipeOptions()
    {
        var binNameFromEnvironment = Environment.GetEnvironmentVariable("AlveroUIBin");
        // Without AlveroUIBin, the helper is looked for beside the running executable, or in the
        // current directory when the executable path is unknown.
        binNameFromEnvironment ??= (string)((PathString)(Path.GetDirectoryName(Environment.ProcessPath) ?? Directory.GetCurrentDirectory()) / BinName);
        BinPath = (PathString)binNameFromEnvironment;
        // Must follow the BinPath assignment, because the private constructor reads BinPath.
        Instance = new AlveroUIPipeOptions();
    }

    public override string ToString()
    {
        StringBuilder builder = new();
        builder.Append(nameof(AlveroUIPipeOptions));
        builder.Append(" { ");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');
        return builder.ToString();
    }

    protected override bool PrintMembers(StringBuilder builder)
    {
        return base.PrintMembers(builder);
    }

    public override int GetHashCode()
    {
        return base.GetHashCode();
    }

    public virtual bool Equals(AlveroUIPipeOptions? other)
    {
        return (object)this == other || base.Equals(other);
    }

    protected AlveroUIPipeOptions(AlveroUIPipeOptions original)
        : base(original)
    {
    }
}
