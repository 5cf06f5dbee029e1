/*
 * Progress window that hands out sub-controllers looked up by key; the indexer simply forwards to
 * GetController.
 */
namespace ALVERO.UI.Elements.Progress.Batch;

public interface IAlveroBatchProgressWindow<in TKey>: IAlveroProgressWindow
{
    IAlveroProgressController? TryGetController(TKey key);

    IAlveroProgressController GetController(TKey key);

    IAlveroProgressController this[TKey key] => GetController(key);
}
