namespace PelteVia;

/// <summary>
/// Static class for the management and control of variables.
/// </summary>
public static class Variable
{
    /// <summary>
    /// Copies the <paramref name="value"/> to the <paramref name="destination"/> variable and returns it.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="value"></param>
    /// <param name="destination"></param>
    public static T CopyTo<T>(T value, out T destination) => destination = value;

    /// <summary>
    /// Swaps the <paramref name="variable"/> with a new <paramref name="newValue"/>, returning its old <paramref name="variable"/> from a backup.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="variable"></param>
    /// <param name="newValue"></param>
    public static T Exchange<T>(ref T variable, T newValue)
    {
        // The old value is read before the overwrite so it can be returned. For reference types
        // only the reference is kept, not a copy of the object.
        T variableCopy = variable;
        variable = newValue;

        return variableCopy;
    }
}
