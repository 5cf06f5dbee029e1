/*
 * Defines an exception that carries the shop parameters it concerns alongside a public message and
 * an internal message; the shorter constructor reuses the public message as the internal one.
 */
using ALVERO.CalvoVo.Data.Evo.Model;

using PelteVia.Exceptions;

namespace ALVERO.CalvoVo.Exceptions ;

public class CalvoVoException : PublicException
{
    public EvoShopParameters ShopParameters { get; }
    
    public CalvoVoException(EvoShopParameters shopParameters, string publicMessage, string? message, Exception? innerException = null) 
        : base(publicMessage, message, innerException)
    {
        ShopParameters = shopParameters ;
    }

    public CalvoVoException(EvoShopParameters shopParameters, string publicMessage, Exception? innerException = null)
        : this(shopParameters, publicMessage, publicMessage, innerException)
    {
    }
}
