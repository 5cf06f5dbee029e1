/*
 * Options for a pipe that talks to a child process. The three constructors differ in how
 * OpenProcess gets that process: from a caller factory, by launching start info on every call, or
 * by returning an existing process. Each constructor maps the ChildTerminationException convention
 * to a handler that records the reason on the receiving ParentProcessSetcPipe. The user's
 * configure callback runs last, so it can override these defaults.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

using PelteVia.Exceptions;
using PelteVia.SeTC.IPC.Exceptions;
using PelteVia.SeTC.Options;

using System.Diagnostics;
using System.Threading;
using System.Diagnostics.CodeAnalysis;

namespace PelteVia.SeTC.IPC.Options;

public record ParentProcessSetcPipeOptions
    : SetcPipeOptions, IParentProcessSetcPipeOptions
{
    public ParentProcessSetcPipeOptions([NotNull] Func<Process> childProcessFactory, Action<ParentProcessSetcPipeOptions>? configure = default)
    {
        _childProcessFactory = childProcessFactory ?? throw new ArgumentNullException(nameof(childProcessFactory));

        // Mappature convenzioni bidirezionali
        this.Map<ChildTerminationException>(OnClientTermination);


        // Configurazioni utente
        configure?.Invoke(this);
    }
    /// <summary>
    /// The caller's start info is modified in place.
    /// </summary>
    public ParentProcessSetcPipeOptions(ProcessStartInfo childProcessOptions, Action<ParentProcessSetcPipeOptions>? configure = default)
    {
        if (childProcessOptions is null)
            throw new ArgumentNullException(nameof(childProcessOptions));


        // Richiedi redirect STDIO
        childProcessOptions.RedirectStandardInput = true;
        childProcessOptions.RedirectStandardOutput = true;
        // Process only exposes StandardInput and StandardOutput when both are redirected and the
        // shell is not used.
        childProcessOptions.UseShellExecute = false;


        // Each call starts a new process.
        _childProcessFactory = () => Process.Start(childProcessOptions);


        // Mappature convenzioni bidirezionali
        this.Map<ChildTerminationException>(OnClientTermination);


        // Configurazioni utente
        configure?.Invoke(this);
    }
    public ParentProcessSetcPipeOptions([NotNull] Process existingChildProcess, Action<ParentProcessSetcPipeOptions>? configure = default)
    {
        if(existingChildProcess is null)
            throw new ArgumentNullException(nameof(existingChildProcess));

        // InfiniteTimeSpan is negative, so ParentProcessSetcPipe starts no kill watchdog for a
        // process it did not launch.
        ProcessKillTimeout = Timeout.InfiniteTimeSpan;    // Disabilita kill su processo esterno

        // Every call returns the same process object.
        _childProcessFactory = () => existingChildProcess;


        // Mappature convenzioni bidirezionali
        this.Map<ChildTerminationException>(OnClientTermination);


        // Configurazioni utente
        configure?.Invoke(this);
    }


    /// <summary>
    /// Defaults to ten seconds before a child that has not exited is killed.
    /// </summary>
    public TimeSpan ProcessKillTimeout { get; set; } = TimeSpan.FromSeconds(10);

    public Process OpenProcess() => _childProcessFactory();


    private Task OnClientTermination(ISetcMappingContext context)
    {
        // A payload that is not a ChildTerminationException throws NotSupportedException. If the
        // receiver is not a ParentProcessSetcPipe, nothing is recorded.
        var remoteEx = context.ReqPayload.As<ChildTerminationException>()?.Value ?? throw new NotSupportedException();

        (context.Receiver as ParentProcessSetcPipe)?.NotifyChildTermination(remoteEx);

        // Ok
        return Task.CompletedTask;
    }



    // Factory subprocesso
    private readonly Func<Process> _childProcessFactory;
}
