using ALVERO.UI.Elements.Dialogs.Primitives;
using PelteVia.Threading;
using Nito.AsyncEx;

namespace ALVERO.UI.Resilience;

/// <summary>
/// Defines the delegate for handling exceptions.
/// </summary>
/// <param name="failure">
/// The failed attempt of the asynchronous operation.
/// </param>
/// <returns>
/// An awaitable asynchronous operation that resolves to the result of the handler invocation.
/// </returns>
public delegate LibValueTask<AlveroDialogResult> AlveroAsyncProgressExceptionHandler(AlveroAsyncProgressFailedAttempt failure);
