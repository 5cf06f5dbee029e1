namespace PelteVia.Collections;

/// <summary>
/// Represents an element position of an async enumerable with a defined count of elements.
/// </summary>
public struct AsyncCountablePosition
{
    /// <summary>
    /// Gets the zero based index of the current enumerable element.
    /// </summary>
    public long Current;

    /// <summary>
    /// Gets the count of items.
    /// </summary>
    public long Count
    {
        get;
        init;
    }
}
