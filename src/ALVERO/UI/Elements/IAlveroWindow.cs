namespace ALVERO.UI.Elements;

/// <summary>
/// Id non è annullabile e nasconde l'Id annullabile del contenitore.
/// </summary>
public interface IAlveroWindow : IAlveroWindowContainer
{
    /// <summary>
    /// Ottiene l'identificativo univoco della finestra.
    /// </summary>
    uint Id {  get; }
}
