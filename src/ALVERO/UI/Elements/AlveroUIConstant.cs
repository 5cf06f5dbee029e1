namespace ALVERO.UI.Elements;

/// <summary>
/// Most historical icon library references are kept in this module.
/// </summary>
public sealed record AlveroUIConstant
{
    /// <summary>
    /// Private so the only values are the fields below.
    /// </summary>
    private AlveroUIConstant(string value)
    {
        Value = value;
    }

    public string Value { get; }

    public static readonly AlveroUIConstant IconCommerce = new("Icon_E2C");
    public static readonly AlveroUIConstant IconMain = new("Icon");

    public override string ToString() => Value;
    /// <summary>
    /// Lets a constant be passed wherever a string is expected.
    /// </summary>
    public static implicit operator string(AlveroUIConstant constant) => constant.Value;
}
