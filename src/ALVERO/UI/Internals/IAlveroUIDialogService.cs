/*
 * Manages a dialog window by id: create returns the id that update, show and free then take, so
 * creation comes first; show returns a byte result.
 */
namespace ALVERO.UI.Internals;

using System.Threading;
using System.Threading.Tasks;

internal interface IAlveroUIDialogService
{
    Task<uint> CreateDialogWndAsync(AlveroUIDialogOptions options, CancellationToken cancellationToken = default);

    Task UpdateDialogWndAsync(uint wndId, AlveroUIDialogOptions options, CancellationToken cancellationToken = default);

    Task<byte> ShowDialogWndAsync(uint wndId, uint? parentWndId, CancellationToken cancellationToken = default);

    Task<bool> FreeDialogWndAsync(uint wndId, CancellationToken cancellationToken = default);
}
