/*
 * Renders each log entry as one colored console line through a Spectre.Console console that writes
 * to standard error: the level prefix, a dimmed timestamp, the bracketed category and the message,
 * then an exception panel when there is one. Options come from an options monitor and are replaced
 * on each change, so every Write reads the current set, and Dispose ends that subscription.
 */
using System.Threading;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Logging.Console;
using Microsoft.Extensions.Options;
using Spectre.Console;
using Spectre.Console.Rendering;

using PelteVia.Logging.Options;

namespace PelteVia.Logging.Internals;

#pragma warning disable CS8602, CS8604, IDE0021

internal class ZalreviaConsoleFormatter : ConsoleFormatter, IDisposable
{
    public const string Name = "Console";

    /// <summary>
    /// Reads and writes go through Interlocked so the reload callback and logging threads each see
    /// a whole options object; reading before any assignment throws, and assigning null throws.
    /// </summary>
    public EvoConsoleFormatterOptions FormatterOptions
    {
        get =>
            Interlocked.CompareExchange(ref _options, null, null)
            ??
            throw new InvalidOperationException($"Opzioni non inizializzate per questo {GetType()}.");
        set =>
            Interlocked.Exchange(ref _options, value ?? throw new ArgumentNullException());
    }

    private readonly IDisposable? _optionsReloadToken;
    private readonly IAnsiConsole _console;

    private EvoConsoleFormatterOptions _options;

    public ZalreviaConsoleFormatter(IOptionsMonitor<EvoConsoleFormatterOptions> options)
    : base(Name)
    {
        FormatterOptions = options.CurrentValue;
        // The change token is kept so Dispose can stop reloads; later changes swap
        // FormatterOptions but do not rebuild _console.
        _optionsReloadToken = options.OnChange(newOpts => FormatterOptions = newOpts);

        // Color support is fixed from the options current at construction: Default detects the
        // terminal, Enabled forces standard colors, and any other value turns color off.
        var settings = new AnsiConsoleSettings
        {
            Out = new AnsiConsoleOutput(Console.Error),
            Interactive = InteractionSupport.No,
            ColorSystem = FormatterOptions.ColorBehavior switch
            {
                LoggerColorBehavior.Default  => ColorSystemSupport.Detect,
                LoggerColorBehavior.Enabled  => ColorSystemSupport.Standard,
                _ => ColorSystemSupport.NoColors
            }
        };

        _console = AnsiConsole.Create(settings);
    }

    public void Dispose()
    {
        _optionsReloadToken?.Dispose();
    }

    public override void Write<TState>(
        in LogEntry<TState> logEntry,
        IExternalScopeProvider? scopeProvider,
        TextWriter textWriter)
    {
        var styles = ZalreviaConsoleStyles.ByLevel(logEntry.LogLevel);

        // Ottieni il timestamp formattato secondo le opzioni
        string? timestampFormat = FormatterOptions.TimestampFormat;

        // A null TimestampFormat falls back inside Timestamp to yyyy-MM-dd HH:mm:ss.
        var timestampOffset = FormatterOptions.UseUtcTimestamp
            ? DateTimeOffset.UtcNow
            : DateTimeOffset.Now;

        var timestamp = ZalreviaConsoleStyles.Timestamp(timestampOffset, timestampFormat);
        var category = styles.Category(logEntry.Category);
        var message = styles.Message(" " + logEntry.Formatter(logEntry.State, logEntry.Exception));
        var panel = logEntry.Exception is { } ex
            ? styles.Exception(ex)
            : null;

        // Scrivi tramite Spectre per il supporto completo dei colori ANSI
        lock (_console)
        {
            // Locking on _console keeps the parts of one entry together when several threads log
            // at once.
            _console.Write(styles.Prefix);
            _console.Write(timestamp);

            _console.Write(styles.CategoryPrefix);
            _console.Write(category);
            _console.Write(styles.CategorySuffix);
            _console.Write(message);

            _console.WriteLine();

            if (panel is not null)
            {
                _console.Write(panel);
            }
        }
    }
}

#pragma warning restore CS8602, CS8604, IDE0021
