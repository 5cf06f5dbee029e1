/*
 * Cancellation exception for operations the user stopped; it carries a default Italian message
 * when none is given.
 */
namespace ALVERO.UI.Exceptions;

public class UserCancellationException : OperationCanceledException
{
    private const string DefaultMessage = "Operazione annullata dall'utente.";

    public UserCancellationException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }

    public UserCancellationException(Exception? innerException = null)
        : this(DefaultMessage, innerException)
    {
    }
}
