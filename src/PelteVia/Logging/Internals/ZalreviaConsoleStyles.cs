using System.Globalization;

using Microsoft.Extensions.Logging;

using Spectre.Console;

namespace PelteVia.Logging.Internals;

#pragma warning disable CS8602, CS8604, IDE0021

/// <summary> Defines which colors & settings will be used while outputting to console for each <see cref="LogLevel"/>. </summary>
internal record ZalreviaConsoleStyles
{
    public string PrefixString { get; }
    public Color PrimaryColor { get; }
    public Color SecondaryColor { get; }

    /// <summary>
    /// Indents exception panels by four columns on the left only.
    /// </summary>
    protected Padding InnerPadding = new(4, 0, 0, 0);

    private ZalreviaConsoleStyles(string prefix, Color primaryColor, Color secondaryColor)
    {
        PrimaryColor = primaryColor;
        SecondaryColor = secondaryColor;

        // Black text on the level colour, for the category name and exception type.
        PrimaryInverted = new(Color.Black, primaryColor);
        // Same foreground and background, so the brackets show only as colour blocks around the
        // category.
        PrimaryInvertedHidden = new(primaryColor, primaryColor);
        Secondary = new(secondaryColor);
        SecondaryBold = new(secondaryColor, decoration: Decoration.Bold);

        PrefixString = prefix;
        Prefix = new(prefix, Secondary);
        CategoryPrefix = new("[", PrimaryInvertedHidden);
        CategorySuffix = new("]", PrimaryInvertedHidden);

        var bold = new Style(decoration: Decoration.Bold);
        var italic = new Style(decoration: Decoration.Italic);

        ExceptionSettings = new()
        {
            Format = ExceptionFormats.ShowLinks | ExceptionFormats.ShortenTypes | ExceptionFormats.ShortenMethods,
            Style = new ExceptionStyle
            {
                Message = Secondary,
                ParameterType = Secondary,
                Method = italic,
                Exception = PrimaryInverted,
                Path = bold,
                LineNumber = bold
            }
        };
    }

    #region Styles

    protected static readonly Style Dim = new(decoration: Decoration.Dim);

    protected Style SecondaryBold { get; }

    // This style is used for messages.
    protected Style Secondary { get; }

    // This is the opposite of normal style that inverts the value that Color refers to
    // You can use it for things such as error text or something like that - it will be as well visible as Secondary
    protected Style PrimaryInverted { get; }

    protected Style PrimaryInvertedHidden { get; }

    #endregion

    #region Settings

    // This is how we're going to handle exception outputs
    protected ExceptionSettings ExceptionSettings { get; }

    #endregion

    #region Actual renderable items getters

    public Text Prefix         { get; }
    public Text CategoryPrefix { get; }
    public Text CategorySuffix { get; }

    #endregion

    /// <param name="category">A category (will be displayed with appropriate colors and prefixes/suffixes)</param>
    /// <returns>Renderable <see cref="Text"/></returns>
    public Text Category(string category)       => new (category, PrimaryInverted);

    /// <param name="message">Message (will be displayed with appropriate colors)</param>
    /// <returns>Renderable <see cref="Text"/></returns>
    public Text Message(string message)         => new (message, Secondary);

    /// <summary>
    /// Builds a borderless, indented panel so the stack trace lines up under the log line.
    /// </summary>
    public Panel Exception(Exception ex)
    {
        var renderable = ex.GetRenderable(ExceptionSettings);

        return new Panel(renderable)
        {
            Border  = BoxBorder.None,
            Padding = InnerPadding
        };
    }

    /// <summary> Gets the <see cref="ZalreviaConsoleStyles"/> based on log level. </summary>
    public static ZalreviaConsoleStyles ByLevel(LogLevel level) => level switch
    {
        LogLevel.Critical => Critical,
        LogLevel.Error => Error,
        LogLevel.Warning => Warning,
        LogLevel.Information => Information,
        LogLevel.Debug => Debug,
        _ => Trace
    };

    /// <return>
    /// <paramref name="dateTimeOffset"/> formatted based on <paramref name="timestampFormat"/>
    /// (as a <see cref="Text"/> with <see cref="Dim"/> style).
    /// </return>
    public static Text Timestamp(DateTimeOffset dateTimeOffset, string timestampFormat)
    {
        // A null format falls back to "yyyy-MM-dd HH:mm:ss", formatted with the current culture.
        var timestamp =
            " " + // padding, so it doesn't stick to left border
            dateTimeOffset.ToString(timestampFormat ?? "yyyy-MM-dd HH:mm:ss", CultureInfo.CurrentCulture) +
            " "; // padding, so it doesn't stick to the right border

        return new Text(timestamp, Dim);
    }

    #region Pre-initialized styles

    /// <summary>
    /// Plain-text brackets for loggers that cannot render styled Text, such as the debug logger.
    /// </summary>
    public const string CategoryPrefixString = "[";
    public const string CategorySuffixString = "]";

    /// <summary>
    /// Critical uses red for both colours, unlike Error, which pairs red with maroon.
    /// </summary>
    private static readonly ZalreviaConsoleStyles Critical = new(
        "[F]", Color.Red, Color.Red);

    private static readonly ZalreviaConsoleStyles Error = new(
        "[E]", Color.Red, Color.Maroon);

    private static readonly ZalreviaConsoleStyles Warning = new(
        "[W]", Color.Yellow, Color.Olive);

    private static readonly ZalreviaConsoleStyles Information = new(
        "[I]", Color.Lime, Color.Green);

    /// <summary>
    /// Debug and Trace use lower-case markers so they stand apart from the higher levels.
    /// </summary>
    private static readonly ZalreviaConsoleStyles Debug = new(
        "[d]", Color.Fuchsia, Color.Purple);

    private static readonly ZalreviaConsoleStyles Trace = new(
        "[t]", Color.White, Color.Silver);

    #endregion
}

#pragma warning restore CS8602, CS8604, IDE0021
