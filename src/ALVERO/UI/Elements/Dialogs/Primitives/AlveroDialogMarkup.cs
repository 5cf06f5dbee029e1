namespace ALVERO.UI.Elements.Dialogs.Primitives;

/// <summary>
/// Provides markup-capable text for use in a dialog instance.
/// </summary>
/// <param name="Markup">Raw markup text, for which the current instance will be a logical
/// representation.</param>
public readonly record struct AlveroDialogMarkup(string Markup)
{
	/// <summary>
	/// Raw markup text, for which the current instance will be a logical representation.
	/// </summary>
	public string Markup { get; init; } = Markup;

	/// <summary>
	/// Escapes &lt; and &amp; characters in the specified presentational string to prevent
	/// interpretation as markup.
	/// </summary>
	/// <param name="plainText">Content to escape such that it will be understood as literal text and
	/// not as markup.</param>
	public static AlveroDialogMarkup Escape(string plainText)
		=> new(plainText.Replace("&", "&&")
			.Replace("<", "<\u200B"));

	/// <summary>
	/// Produces a hyperlink element pointing to the specified address.
	/// </summary>
	/// <param name="href">The address of the hyperlink.</param>
	/// <param name="displayText">Text to display for the hyperlink; if <see langword="null"/>, the
	/// escaped address is displayed.</param>
	public static AlveroDialogMarkup EncodeUrl(string href,
		AlveroDialogMarkup? displayText = null)
	{
		// The address goes through the same escaping as plain text, so "a&b" becomes "a&&b" inside
		// the href and a "<" gains a zero-width space after it.
		var safeHref = AlveroDialogMarkup.Escape(href);
		// With no display text the escaped address is shown, so the visible text matches the href;
		// display text that is given is inserted as-is since it is already markup.
		return new($"<a href=\"{safeHref}\">" +
			(displayText?.ToString() ?? safeHref.ToString()) + "</a>");
	}

	/// <summary>
	/// Returns a string representation of the current instance.
	/// </summary>
	/// <returns>A string representation of the current instance.</returns>
	public override string ToString() => this.Markup;

	/// <summary>
	/// Implicitly converts a string into an <see cref="AlveroDialogMarkup"/> object after escaping
	/// special markup tokens.
	/// </summary>
	/// <param name="plainText">Content to escape such that it will be understood as literal text and
	/// not as markup.</param>
	public static implicit operator AlveroDialogMarkup(string plainText) => Escape(plainText);

	/// <summary>
	/// Implicitly converts an <see cref="AlveroDialogMarkup"/> object into its original string
	/// representation.
	/// </summary>
	public static implicit operator string(AlveroDialogMarkup markup) => markup.ToString();

	/// <summary>
	/// Concatenates <see cref="AlveroDialogMarkup"/> instances, even if they are <see langword="null"/>
	/// or <see langword="default"/> objects, treating missing parts as empty.
	/// </summary>
	public static AlveroDialogMarkup operator +(AlveroDialogMarkup? part1, AlveroDialogMarkup? part2)
		=> new((part1?.Markup) + (part2?.Markup));
}
