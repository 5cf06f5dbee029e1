using System.Diagnostics.CodeAnalysis;

using Microsoft.Extensions.Logging;

namespace PelteVia.Logging
{
  /// <summary>
  /// A <see cref="ILogger"/> with its category value set in advance.
  /// </summary>
  public interface ISubLogger : ILogger
  {
    /// <summary>
    /// Fixed when the logger is created, and passed with every entry.
    /// </summary>
    string Category { get; }
  }

  /// <summary>
  /// A scope that logs with its state until disposed.
  /// </summary>
  public interface IBackgroundLoggerScope : ILogger, IDisposable
  {
  }

  /// <summary>
  /// Defines a logger scope to be used in <see cref="ISubLogger.BeginScope{TState}"/>.
  /// </summary>
  public interface IBackgroundLoggerScope<out TState> : IBackgroundLoggerScope
  {
    /// <summary> The provided state of particular scope. </summary>
    TState State { get; }
  }
}

#pragma warning disable CS1574

namespace PelteVia.Logging.Internals
{
  /// <summary> Provides a queue, where you can ((en)(de))queue tasks </summary>
  public interface IBackgroundLoggerQueue
  {
    /// <summary> Enqueue task. </summary>
    /// <param name="task"> Task to be enqueued. </param>
    public bool Push(
      BackgroundLoggerTask task);

    /// <summary> Dequeue task. </summary>
    public bool Pop([NotNullWhen(true)] out BackgroundLoggerTask? task);

    /// <returns> Was the outputted task's value set? </returns>
    public bool TryPop([NotNullWhen(true)] out BackgroundLoggerTask? task);

    /// <summary> Dequeue all currently available tasks. </summary>
    public IEnumerable<BackgroundLoggerTask> PopAvailable();
  }
}

#pragma warning restore CS1574
