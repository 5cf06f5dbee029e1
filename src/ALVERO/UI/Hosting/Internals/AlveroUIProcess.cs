/*
 * Owns the pipe to the helper UI process and creates dialog, progress and batch progress windows
 * in it. Each creation sends serialized options through a service that writes to this pipe and
 * awaits the window id the helper returns. It then registers the new window under that id in the
 * matching mapper's ActiveWindows, so the helper's callbacks can reach it. The process also acts
 * as the top-level window container, with no id, and keeps async locks per container.
 */
using ALVERO.UI.Elements;
using ALVERO.UI.Elements.Dialogs;
using ALVERO.UI.Elements.Dialogs.Internals;
using ALVERO.UI.Elements.Progress;
using ALVERO.UI.Elements.Progress.Batch;
using ALVERO.UI.Elements.Progress.Batch.Internals;
using ALVERO.UI.Elements.Progress.Internals;
using ALVERO.UI.Internals;
using PelteVia;
using PelteVia.SeTC;
using PelteVia.SeTC.IPC;
using PelteVia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Nito.AsyncEx;
using System.Runtime.CompilerServices;

namespace ALVERO.UI.Hosting.Internals;

internal class AlveroUIProcess : ResettableParentProcessSetcPipe, IAlveroUIProcess, IAlveroWindowContainer
{
    internal readonly AlveroUIDialogCallbackServiceMapper DialogMapper;
    internal readonly AlveroUIProgressCallbackServiceMapper ProgressMapper;

    /// <summary>
    /// ConditionalWeakTable does not keep its keys alive, so a container's lock is released along
    /// with the container.
    /// </summary>
    internal readonly ConditionalWeakTable<IAlveroWindowContainer, AsyncLock> DialogLocks = [];

    /// <summary>
    /// The helper process is started from the shared pipe options, configured by every registered
    /// delegate; the callback mappers are kept to route the helper's events to their windows.
    /// </summary>
    public AlveroUIProcess(IServiceProvider services, IEnumerable<AlveroUIPipeOptionsDelegate> optionDelegates)
        : base(PostConfigure(services, out var dialogMapper, out var progressMapper, optionDelegates))
    {
        DialogMapper = dialogMapper;
        ProgressMapper = progressMapper;
    }

    /// <summary>
    /// Works on a copy of the shared Instance, so each process routes callbacks to its own mappers.
    /// The built-in dialog and progress mappers are registered first, then each delegate runs in
    /// order, so delegates see them already in place.
    /// </summary>
    private static AlveroUIPipeOptions PostConfigure(IServiceProvider services, out AlveroUIDialogCallbackServiceMapper dialogMapper, out AlveroUIProgressCallbackServiceMapper progressMapper, IEnumerable<AlveroUIPipeOptionsDelegate> optionDelegates)
    {
        AlveroUIPipeOptions options = AlveroUIPipeOptions.Instance with { };

        options.MapAlveroUIDialogCallbackService(new AlveroUIDialogCallbackServiceMapper().ToVar(out dialogMapper));
        options.MapAlveroUIProgressCallbackService(new AlveroUIProgressCallbackServiceMapper().ToVar(out progressMapper));

        foreach (AlveroUIPipeOptionsDelegate optionsDelegate in optionDelegates)
        {
            optionsDelegate.Invoke(services, options);
        }

        return options;
    }

    public async LibValueTask<IAlveroDialog> CreateDialogAsync(AlveroDialogOptions options, CancellationToken cancellationToken)
    {
        AlveroUIDialogService dialogHost = new(pipeWriter: this);
        // The id is assigned by the helper process, and ConfigureAwait(false) lets the code after
        // the await run on any thread.
        uint id = await dialogHost.CreateDialogWndAsync(options.Serialize(), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        // The dialog is registered before OnDialogCreated runs, so callbacks that arrive for this
        // id during the hook already find it.
        var dialog = DialogMapper.ActiveWindows[id] = new AlveroDialog(this, id, options);
        options.OnDialogCreated.Invoke(dialog);
        return dialog;
    }

    public async LibValueTask<IAlveroProgressWindow> CreateProgressAsync(AlveroProgressWindowOptions options, CancellationToken cancellationToken)
    {
        AlveroUIProgressService dialogHost = new(pipeWriter: this);
        uint id = await dialogHost.CreateProgressWndAsync(options.Serialize(), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        // Unlike dialogs, progress windows get no creation hook.
        return ProgressMapper.ActiveWindows[id] = new AlveroProgressWindow(this, id, options);
    }

    public async LibValueTask<IAlveroBatchProgressWindow<TKey>> CreateBatchProgressAsync<TKey>(AlveroBatchProgressWindowOptions<TKey> options, CancellationToken cancellationToken)
    {
        AlveroUIProgressService dialogHost = new(pipeWriter: this);
        // Batch windows use the same helper call and the same mapper as plain progress windows.
        uint id = await dialogHost.CreateProgressWndAsync(options.Serialize(), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        // The assignment expression has the type of the ActiveWindows entry, so a cast is needed
        // to return the batch interface.
        return (IAlveroBatchProgressWindow<TKey>)(ProgressMapper.ActiveWindows[id] = new AlveroBatchProgressWindow<TKey>(this, id, options));
    }

    IAlveroUIProcess IAlveroWindowContainer.HostingProcess => this;
    /// <summary>
    /// A null id marks the process itself, rather than a window, as the container.
    /// </summary>
    uint? IAlveroWindowContainer.Id => null;
}
