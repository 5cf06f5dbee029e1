/*
 * Base entity whose Nome is localized, holding one string per IsoCode.
 */
using ALVERO.CalvoVo.Model.Primitives;

namespace ALVERO.CalvoVo.Model;

public interface IBaseLocalizedEntity : IBaseEntity
{
    #region Properties

    ILocalized<string> Nome { get; }

    #endregion
}
