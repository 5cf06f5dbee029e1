/*
 * Converts a log level to a byte holding its numeric enum value; for example, Warning becomes 3.
 */
using ALVERO.UI.Internals;
using Microsoft.Extensions.Logging;

namespace ALVERO.UI.Elements.Progress;

public static class LogLevelExtensions
{
    internal static byte ToAlveroUIConstant(this LogLevel logLevel) => (byte)logLevel;
}
