/*
 * Console formatter options adding nothing to SimpleConsoleFormatterOptions.
 */
using Microsoft.Extensions.Logging.Console;
namespace PelteVia.Logging.Options;

public class EvoConsoleFormatterOptions : SimpleConsoleFormatterOptions
{
}
