namespace PelteVia;

public static class BooleanExtensions
{
    /// <summary>
    /// The negation of <paramref name="value"/>, to read at the end of a call chain.
    /// </summary>
    public static bool Not(this bool value) => !value;
}
