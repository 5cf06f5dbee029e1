/*
 * Reasons a hosted service stopped; None means none recorded yet.
 */
namespace PelteVia.Extensions.Hosting;

public enum HostedServiceShutdownReason
{
    None,
    HostStopping,
    ServiceTerminated,
    Disposing
}
