namespace PelteVia.Resilience;

using PelteVia.Threading;

/// <summary>
/// Rappresenta l'operazione da svolgere ad ogni tentativo.
/// </summary>
public delegate LibValueTask AsyncRetryAction(IRetryContext retryContext, uint attempt);
