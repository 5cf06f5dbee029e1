/*
 * Selects the view ShowUIAsync opens with; Overview is the default value 0.
 */
namespace ALVERO.CalvoVo.UI.Abstractions;

public enum ShopWindowIntent
{
    Overview,
    Advanced
}
