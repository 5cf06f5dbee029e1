using System;
using System.Threading;
using PelteVia.Threading;
using ALVERO.UI.Elements;
using ALVERO.UI.Elements.Dialogs;
using ALVERO.UI.Elements.Progress;
using ALVERO.UI.Elements.Progress.Batch;
using PelteVia.SeTC;

namespace ALVERO.UI.Hosting;

/// <summary>
/// Represents a user interface process that can act as a window container and a set<em>c</em> pipe writer,
/// enabling the creation of dialogs and progress indicators.
/// </summary>
public interface IAlveroUIProcess : IAlveroWindowContainer, ISetcPipeWriter
{
    /// <summary>
    /// A fresh options object is configured by the callback and then handed to the overload, so an
    /// implementation receives fully built options.
    /// </summary>
    public LibValueTask<IAlveroDialog> CreateDialogAsync(
        Action<AlveroDialogOptions> configure, CancellationToken cancellationToken = default)
    {
        var options = new AlveroDialogOptions();
        configure(options);
        return CreateDialogAsync(options, cancellationToken);
    }

    LibValueTask<IAlveroDialog> CreateDialogAsync(
        AlveroDialogOptions options, CancellationToken cancellationToken = default);

    LibValueTask<IAlveroProgressWindow> CreateProgressAsync(
        AlveroProgressWindowOptions options, CancellationToken cancellationToken = default);

    /// <summary>
    /// TKey is the key type that the batch window options are generic over, and it is passed
    /// through unchanged.
    /// </summary>
    LibValueTask<IAlveroBatchProgressWindow<TKey>> CreateBatchProgressAsync<TKey>(
        AlveroBatchProgressWindowOptions<TKey> options, CancellationToken cancellationToken = default);
}
