/*
 * Extends the generic .NET host with a build version, an EvoSession and the bootstrapper.
 */
namespace ALVERO.Hosting;

using EvoWorkhorse.Abstractions;
using ALVERO.Bootstrap;
using Microsoft.Extensions.Hosting;

public interface IAlveroHost : IHost
{
    string BuildVersion { get; }

    IEvoSession EvoSession { get; }

    IAlveroBootstrapper Bootstrapper { get; }
}
