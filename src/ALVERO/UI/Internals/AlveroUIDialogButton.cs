using System.Linq;

namespace ALVERO.UI.Internals;

/// <summary>
/// Represents a dialog button.
/// </summary>
internal record AlveroUIDialogButton
{
    /// <summary>
    /// Initializes a new instance of the 
    /// <see cref="AlveroUIDialogButton"/> 
    /// class.
    /// </summary>
    /// <param name="eventId">
    /// The ID of the associated command event.
    /// </param>
    /// <param name="caption">
    /// The text to display in the button.
    /// </param>
    /// <param name="description">
    /// The description of this dialog element.
    /// </param>
    /// <param name="modalResult">
    /// The result to return from the originating 
    /// <c>ShowDialogWnd</c> function if this 
    /// element is invoked.
    /// </param>
    /// <returns>
    /// A new instance of the <see cref="AlveroUIDialogButton"/> class.
    /// </returns>
    public AlveroUIDialogButton(
        uint eventId,
        string caption,
        string description = "",
        byte? modalResult = null
    )
    {
        //  Initialize instance fields.
        //
        this.EventId = eventId;
        // Caption is stored as given; the constructor does not check it for null or length, so
        // callers must supply the text the button should show.
        this.Caption = caption;
        // Description defaults to an empty string rather than null, so readers of this record can
        // rely on a non-null value when the default is used.
        this.Description = description;
        // No range check happens here; a value above 127 is accepted even though the documented
        // range for a modal result is 0 through 127. Null means the button does not dictate a
        // result.
        this.ModalResult = modalResult;
    }

    /// <summary>
    /// Gets the ID of the associated command event.
    /// </summary>
    /// <returns>
    /// The ID of the associated command event.
    /// </returns>
    public uint EventId { get; init; }

    /// <summary>
    /// Gets the text to display in the button.
    /// </summary>
    /// <returns>
    /// A <see cref="string"/> that contains the text to display in the button.
    /// </returns>
    public string Caption { get; init; }

    /// <summary>
    /// Gets the description of this dialog element.
    /// </summary>
    /// <returns>
    /// A <see cref="string"/> that contains the description of this dialog element.
    /// </returns>
    public string Description { get; init; }

    /// <summary>
    /// Gets the result to return from the originating 
    /// <c>ShowDialogWnd</c> function if this element is invoked.
    /// </summary>
    /// <returns>
    /// A <see cref="byte"/> value that contains the result to return from the originating 
    /// <c>ShowDialogWnd</c> function if this element is invoked.
    /// </returns>
    /// <remarks>
    /// <para>
    /// A value of <see langword="null"/> indicates a don't-care value.
    /// </para>
    /// <para>
    /// Valid values are in the range 0 through 127.
    /// </para>
    /// </remarks>
    public byte? ModalResult { get; init; }
}
