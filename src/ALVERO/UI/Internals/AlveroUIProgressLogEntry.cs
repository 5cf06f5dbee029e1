/*
 * One progress-window log line; Severity is a byte that defaults to 0.
 */
namespace ALVERO.UI.Internals;

internal record AlveroUIProgressLogEntry(string Caption, byte Severity = 0);
