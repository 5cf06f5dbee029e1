/*
 * Lets a response check itself, returning any problem as an exception.
 */
namespace PelteVia.SeTC;

public interface ISetcResponse
{
    Exception? Validate();
}

public interface ISetcResponse<T> : ISetcResponse
{
    new Exception? Validate(out T? result);
}
