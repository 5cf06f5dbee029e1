using System.Diagnostics;
using Microsoft.Extensions.Logging;
using IOPath = PelteVia.IO.PathString;


namespace PelteVia.Logging.Options;

using System;
using System.Runtime.CompilerServices;
using System.Text;

using IO = PelteVia.IO;

public class EvoRollingFileOptions
{
    /// <summary>
    /// The default comes from the LOG environment variable, read once per process; it is null when
    /// the variable is unset, which turns file logging off.
    /// </summary>
    public IOPath? Path { get; set; } = PathFromEnvLazy.Value;

    public LogLevel MinimumLevel { get; set; } = LogLevel.Information;

    /// <summary>Output message template.</summary>
    public string OutputTemplate { get; set; } =
        "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}";

    /// <summary>Rolling interval granularity.</summary>
    public EvoRollingInterval RollingInterval { get; set; } = EvoRollingInterval.Daily;

    /// <summary>Optional format provider for date/time and numeric formatting in the template/Serilog.</summary>
    public IFormatProvider? FormatProvider { get; set; }

    /// <summary>Maximum size (bytes) a single file can reach before rolling. Null = unlimited.
    /// Mirrors Serilog's fileSizeLimitBytes.</summary>
    public long? FileSizeLimit { get; set; }

    /// <summary>Number of historical files to retain (oldest deleted).</summary>
    public int RetainedFileCountLimit { get; set; } = 28;

    /// <summary>Enable buffered writes (flush policy decided by Serilog). Preferred for throughput.</summary>
    public bool Buffered { get; set; }

    /// <summary>Allow multiple processes to write to the same file path (Serilog “shared” mode). Slower; avoid unless needed.</summary>
    public bool Shared { get; set; }

    /// <summary>Optional flush-to-disk interval (only for the current file).</summary>
    public TimeSpan? FlushInterval { get; set; }

    /// <summary>Optional time window to retain rolling files (Serilog retainedFileTimeLimit).</summary>
    public TimeSpan? RetainedFileExpiry { get; set; }

    /// <summary>File text encoding.</summary>
    public Encoding? Encoding { get; set; }

    /// <summary>
    /// Lazy, so the variable and process data are read once, on first use.
    /// </summary>
    private static readonly Lazy<IOPath?> PathFromEnvLazy = new(static () =>
    {
        var env = Environment.GetEnvironmentVariable("LOG");
        if (string.IsNullOrEmpty(env)) return null;

        try
        {
            Process current = Process.GetCurrentProcess();
            // The directory from LOG is joined with a name of the form "name[pid].log", e.g.
            // "app[4242].log", so each process gets its own file.
            return (IOPath) env / ($"{current.ProcessName}[{current.Id}].log");
        }
        catch (Exception)
        {
            // If the process details cannot be read, the path stays null and file logging is off.
            return null;
        }

    });
}
