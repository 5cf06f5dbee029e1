namespace PelteVia.SeTC.Resettable;

/// <summary>
/// A method that returns true if the pipe should reset after an unexpected exception, false otherwise.
/// </summary>
/// <param name="attempt">How many times the pipe has reset in a row. Resets to zero on a successful connection. Incremented by <see cref="ISetcPipeHost{TResettablePipe}.WhenReset"/></param>
/// <param name="pipeException">The exception that caused the pipe to close</param>
/// <returns>True if the pipe should reset, false otherwise</returns>
public delegate bool SetcPipeResetPolicy(int attempt, Exception? pipeException);
