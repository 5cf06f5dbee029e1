using ALVERO.UI.Elements.Dialogs.Primitives;
using ALVERO.UI.Internals;
using System;
using System.Text;
using System.Text.Json.Serialization;
using System.Threading;

namespace ALVERO.UI.Elements.Dialogs;

/// <summary>
/// Represents a button shown to the user as an option in a dialog associated with an <see
/// cref="IAlveroDialog"/> instance.
/// </summary>
/// <param name="Caption">A short phrase describing the action taken when the user chooses this
/// button, preferably a verb.</param>
/// <param name="ModalResult">An <see cref="AlveroDialogResult"/> value that will be returned from the
/// instance's <see cref="IAlveroDialog.ShowModalAsync"/> method if this button is chosen. If this
/// parameter is set to <see langword="null"/> (the default), the method will continue waiting
/// until a result value is provided by some other authority.</param>
public record AlveroDialogButton(string Caption, AlveroDialogResult? ModalResult = null)
{
	/// <summary>
	/// The identifier for the next button instance handle.
	/// </summary>
	private static uint __lastBtnEventId;

	/// <summary>
	/// A short phrase describing the action taken when the user chooses this button, preferably a
	/// verb.
	/// </summary>
	public string Caption { get; init; } = Caption;

	/// <summary>
	/// An <see cref="AlveroDialogResult"/> value that will be returned from the instance's <see
	/// cref="IAlveroDialog.ShowModalAsync"/> method if this button is chosen. If this property is set
	/// to <see langword="null"/> (the default), the method will continue waiting until a result
	/// value is provided by some other authority.
	/// </summary>
	public AlveroDialogResult? ModalResult { get; init; } = ModalResult;

	/// <summary>
	/// An identifier for this button instance that uniquely identifies it from all other buttons
	/// across all dialog instances.
	/// </summary>
	internal uint EventId { get; private init; } =
		Interlocked.Increment(ref __lastBtnEventId);

	/// <summary>
	/// Creates a copy of another button instance with its own unique <see cref="EventId"/>.
	/// </summary>
	/// <param name="original">The button instance to copy.</param>
	protected AlveroDialogButton(AlveroDialogButton original)
	{
		this.Caption = original.Caption;
		this.ModalResult = original.ModalResult;
		this.Description = original.Description;
		this.Clicked = original.Clicked;
		this.EventId = Interlocked.Increment(ref __lastBtnEventId);
	}

	/// <summary>
	/// An optional brief description of the changes or actions that might result from this button
	/// being chosen.
	/// </summary>
	public string Description { get; init; } = string.Empty;

	/// <summary>
	/// Occurs when the user responds to a dialog instance with the option represented by the
	/// current instance (for example, by clicking on the associated button). Can be handled to
	/// implement custom actions in response to the user's choice and, optionally, to prevent the
	/// dialog from closing.
	/// <seealso cref="AlveroDialogResult.Custom"/>
	/// </summary>
	public event EventHandler<AlveroDialogButtonEventArgs>? Clicked;

	/// <summary>
	/// Notifies observers of the occurrence of a <see cref="Clicked"/> event.
	/// </summary>
	/// <param name="e">Provides event arguments that can be modified by observers to influence
	/// subsequent steps.</param>
	internal void NotifyClicked(in AlveroDialogButtonEventArgs e) => this.Clicked?.Invoke(this, e);

	/// <summary>
	/// Serializes the current instance to a UI protocol element.
	/// </summary>
	/// <returns>An object that can be easily serialized and sent over the ALVERO IPC protocol in the
	/// UI process.</returns>
	internal AlveroUIDialogButton Serialize() => new(this.EventId, this.Caption,
		this.Description ?? string.Empty,
		this.ModalResult is { } modalResult ? (byte)modalResult : null);

	/// <summary>
	/// Outputs a string representation of the current object value.
	/// </summary>
	/// <returns>A string representation of the current object value.</returns>
	/// <remarks>
	/// The result of this method is intended to be a structured, debug-oriented representation of
	/// the current object.
	/// </remarks>
	public override string ToString()
	{
		// Records generate PrintMembers but this override replaces the compiler-made ToString, so
		// the header and braces are written here to keep the usual "Name { ... }" shape.
		var sb = new StringBuilder();
		sb.Append($"{nameof(AlveroDialogButton)}");
		sb.Append(" { ");
		// PrintMembers returns true only when it wrote at least one member, so the trailing space
		// is added only then; with no members the output is "AlveroDialogButton { }".
		if (this.PrintMembers(sb)) sb.Append(' ');
		sb.Append('}');
		return sb.ToString();
	}
}
