/*
 * A resettable wrapper whose factory builds a new ParentProcessSetcPipe, and so opens a process,
 * from the same options each time it runs. The options are kept for callers.
 */
using PelteVia.Exceptions;
using PelteVia.SeTC.IPC.Options;
using PelteVia.SeTC.IPC.Exceptions;
using PelteVia.SeTC.Resettable;
using PelteVia.SeTC.Options;

using Microsoft.Extensions.Logging;

namespace PelteVia.SeTC.IPC;

public class ResettableParentProcessSetcPipe
    : ResettableSetcPipe<ParentProcessSetcPipe>
{
    public ResettableParentProcessSetcPipe(IParentProcessSetcPipeOptions options)
        : base(() => new ParentProcessSetcPipe(options), asyncDispose: true)
    {
        Options = options;
    }


    public IParentProcessSetcPipeOptions Options { get; }
}
