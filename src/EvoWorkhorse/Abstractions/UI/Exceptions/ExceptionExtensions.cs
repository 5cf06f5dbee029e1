/*
 * Picks the user-facing text for an exception, preferring a public message.
 */
using PelteVia.Exceptions;


namespace EvoWorkhorse.Abstractions.UI.Exceptions;

public static class ExceptionExtensions
{
	public static string GetDisplayedMessage(this Exception ex) => (ex as IPublicException)?.PublicMessage ?? ex.Message;
}
