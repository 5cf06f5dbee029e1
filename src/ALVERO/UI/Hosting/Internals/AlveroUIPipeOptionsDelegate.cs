/*
 * Callback that configures parent-process pipe options, with the service provider available for
 * lookups.
 */
namespace ALVERO.UI.Hosting.Internals;

using System;
using PelteVia.SeTC.IPC.Options;
using PelteVia.SeTC.IPC;

public delegate void AlveroUIPipeOptionsDelegate(IServiceProvider serviceProvider, ParentProcessSetcPipeOptions options);
