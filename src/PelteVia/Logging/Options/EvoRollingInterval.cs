namespace PelteVia.Logging.Options;

/// Specifies the frequency at which the log file should roll.
public enum EvoRollingInterval
{
    /// The log file will never roll; no time period information will be appended to the log file name.
    Never = -1,
    /// Roll every year.
    Yearly = 0,
    /// Roll every calendar month.
    Monthly = 1,
    /// Roll every day.
    Daily = 2,
    /// Roll every hour.
    Hourly = 3,
}
