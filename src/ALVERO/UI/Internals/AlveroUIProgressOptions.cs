/*
 * Settings sent when a progress window is created; only Title is required.
 */
namespace ALVERO.UI.Internals;

internal record AlveroUIProgressOptions(string Title, bool InBackground = false, string InitialStatus = "", string IconResource = "", byte AutoCloseBelowLevel = 0);
