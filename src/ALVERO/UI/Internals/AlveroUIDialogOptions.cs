using System;
using System.Collections.Generic;
using System.Linq;

namespace ALVERO.UI.Internals;

/// <summary>
/// Represents the <c>ALVERO_UI_DIALOG_OPTIONS</c> structure.
/// </summary>
internal record AlveroUIDialogOptions
{
    /// <summary>
    /// Initializes a new instance of the 
    /// <see cref="AlveroUIDialogOptions"/> 
    /// class.
    /// </summary>
    /// <param name="buttons">
    /// The collection of dialog buttons.
    /// </param>
    /// <param name="commonButtons">
    /// The collection of predefined dialog buttons.
    /// </param>
    /// <param name="content">
    /// The message that appears below the main content area.
    /// </param>
    /// <param name="defaultButton">
    /// The default button on the dialog.
    /// </param>
    /// <param name="expandButtonCaption">
    /// The caption of the expando button:
    /// <list type="bullet">
    /// <item>
    /// <description>
    /// “~/~” = “show content”
    /// </description>
    /// </item>
    /// <item>
    /// <description>
    /// “/\” = “hide content”
    /// </description>
    /// </item>
    /// </list>
    /// </param>
    /// <param name="expandedText">
    /// The message that is displayed when the expando button is clicked.
    /// </param>
    /// <param name="flags">
    /// The collection of flag values.
    /// </param>
    /// <param name="footerIcon">
    /// The icon to be displayed in the footer area of the dialog.
    /// </param>
    /// <param name="footerText">
    /// The message that appears in the footer region of the dialog.
    /// </param>
    /// <param name="mainIcon">
    /// The icon to be displayed in the content area of the dialog.
    /// </param>
    /// <param name="mainInstruction">
    /// The main instruction in the content area.
    /// </param>
    /// <param name="title">
    /// The title of the dialog window.
    /// </param>
    /// <param name="verificationText">
    /// The verification text.
    /// </param>
    /// <returns>
    /// A new instance of the <see cref="AlveroUIDialogOptions"/> class.
    /// </returns>
    public AlveroUIDialogOptions(
        IReadOnlyList<AlveroUIDialogButton>? buttons = null,
        IReadOnlyList<byte>? commonButtons = null,
        string content = "",
        byte defaultButton = 0,
        string expandButtonCaption = "",
        string expandedText = "",
        IReadOnlyList<byte>? flags = null,
        byte footerIcon = 0,
        string footerText = "",
        byte mainIcon = 0,
        string mainInstruction = "",
        string title = "",
        string verificationText = ""
    )
    {
        //  Optional arguments.
        //
        buttons ??= Array.Empty<AlveroUIDialogButton>();
        // Null collections are replaced with shared empty arrays so every property is non-null and
        // an omitted list is sent as an empty one rather than as null.
        commonButtons ??= Array.Empty<byte>();
        // Flags are normalized the same way; an empty list means no flag values are set.
        flags ??= Array.Empty<byte>();

        //  Initialize instance fields.
        //
        this.Buttons = buttons;
        // The lists are stored by reference, not copied; a caller that later changes the
        // underlying collection changes what this record sends.
        this.CommonButtons = commonButtons;
        // Text limits such as 2048 characters for content are documented but not enforced here;
        // longer strings are passed through unchanged.
        this.Content = content;
        // Zero means no default button; values above 127 are not rejected by this constructor.
        this.DefaultButton = defaultButton;
        // The expando caption is an empty string by default, which leaves both the show and hide
        // captions unset.
        this.ExpandButtonCaption = expandButtonCaption;
        this.ExpandedText = expandedText;
        // Each byte is expected to be an AlveroUIDialogFlag value; duplicates and unknown values are
        // not filtered here.
        this.Flags = flags;
        // The icon fields hold raw bytes rather than the AlveroUISystemIcon type, so any byte value
        // is accepted and sent unchanged.
        this.FooterIcon = footerIcon;
        // Footer text is limited by the documentation to 256 characters, but no truncation happens
        // here.
        this.FooterText = footerText;
        this.MainIcon = mainIcon;
        // An empty main instruction means no instruction text is displayed.
        this.MainInstruction = mainInstruction;
        this.Title = title;
        // The verification text follows the same rule: empty means no text is displayed, with a
        // documented maximum of 256 characters.
        this.VerificationText = verificationText;
    }

    /// <summary>
    /// Gets the collection of dialog buttons.
    /// </summary>
    /// <returns>
    /// A <see cref="IReadOnlyList{AlveroUIDialogButton}"/> object that 
    /// represents an ordered collection of dialog buttons.
    /// </returns>
    public IReadOnlyList<AlveroUIDialogButton> Buttons { get; init; }

    /// <summary>
    /// Gets the collection of predefined dialog buttons.
    /// </summary>
    /// <returns>
    /// A <see cref="IReadOnlyList{Byte}"/> object that 
    /// represents an ordered collection of predefined dialog buttons.
    /// </returns>
    /// <remarks>
    /// <para>
    /// Comprised of values from the <see cref="AlveroUICommonButton"/> 
    /// enumeration.
    /// </para>
    /// </remarks>
    public IReadOnlyList<byte> CommonButtons { get; init; }

    /// <summary>
    /// Gets the message that appears below the main content area.
    /// </summary>
    /// <returns>
    /// A <see cref="string"/> that contains the message that 
    /// appears below the main content area.
    /// </returns>
    /// <remarks>
    /// <para>
    /// A value of <see cref="string.Empty"/> indicates that 
    /// no text is displayed.
    /// </para>
    /// <para>
    /// The maximum length of the text is 2048 characters.
    /// </para>
    /// </remarks>
    public string Content { get; init; }

    /// <summary>
    /// Gets the default button on the dialog.
    /// </summary>
    /// <returns>
    /// A <see cref="byte"/> value that contains the default button 
    /// on the dialog.
    /// </returns>
    /// <remarks>
    /// <para>
    /// A value of 0 indicates that no default button is specified.
    /// </para>
    /// <para>
    /// Valid values are in the range 0 through 127.
    /// </para>
    /// </remarks>
    public byte DefaultButton { get; init; }

    /// <summary>
    /// Gets the caption of the expando button:
    /// <list type="bullet">
    /// <item>
    /// <description>
    /// “~/~” = “show content”
    /// </description>
    /// </item>
    /// <item>
    /// <description>
    /// “/\” = “hide content”
    /// </description>
    /// </item>
    /// </list>
    /// </summary>
    /// <returns>
    /// A <see cref="string"/> that contains the caption of the expando button:
    /// <list type="bullet">
    /// <item>
    /// <description>
    /// “~/~” = “show content”
    /// </description>
    /// </item>
    /// <item>
    /// <description>
    /// “/\” = “hide content”
    /// </description>
    /// </item>
    /// </list>
    /// </returns>
    public string ExpandButtonCaption { get; init; }

    /// <summary>
    /// Gets the message that is displayed when the expando button is clicked.
    /// </summary>
    /// <returns>
    /// A <see cref="string"/> that contains the message that is displayed 
    /// when the expando button is clicked.
    /// </returns>
    /// <remarks>
    /// <para>
    /// A value of <see cref="string.Empty"/> indicates that no text is displayed.
    /// </para>
    /// <para>
    /// The maximum length of the text is 2048 characters.
    /// </para>
    /// </remarks>
    public string ExpandedText { get; init; }

    /// <summary>
    /// Gets the collection of flag values.
    /// </summary>
    /// <returns>
    /// A <see cref="IReadOnlyList{Byte}"/> object that 
    /// represents an ordered collection of flag values.
    /// </returns>
    /// <remarks>
    /// <para>
    /// Comprised of values from the <see cref="AlveroUIDialogFlag"/> 
    /// enumeration.
    /// </para>
    /// </remarks>
    public IReadOnlyList<byte> Flags { get; init; }

    /// <summary>
    /// Gets the icon to be displayed in the footer area of the dialog.
    /// </summary>
    /// <returns>
    /// A <see cref="AlveroUISystemIcon"/> value that contains the icon to be displayed in 
    /// the footer area of the dialog.
    /// </returns>
    /// <remarks>
    /// <para>
    /// A value of <see cref="AlveroUISystemIcon.None"/> indicates no icon is displayed.
    /// </para>
    /// </remarks>
    public byte FooterIcon { get; init; }

    /// <summary>
    /// Gets the message that appears in the footer region of the dialog.
    /// </summary>
    /// <returns>
    /// A <see cref="string"/> that contains the message that appears in the 
    /// footer region of the dialog.
    /// </returns>
    /// <remarks>
    /// <para>
    /// A value of <see cref="string.Empty"/> indicates that no text is displayed.
    /// </para>
    /// <para>
    /// The maximum length of the text is 256 characters.
    /// </para>
    /// </remarks>
    public string FooterText { get; init; }

    /// <summary>
    /// Gets the icon to be displayed in the content area of the dialog.
    /// </summary>
    /// <returns>
    /// A <see cref="AlveroUISystemIcon"/> value that contains the icon to be displayed in 
    /// the content area of the dialog.
    /// </returns>
    /// <remarks>
    /// <para>
    /// A value of <see cref="AlveroUISystemIcon.None"/> indicates no icon is displayed.
    /// </para>
    /// </remarks>
    public byte MainIcon { get; init; }

    /// <summary>
    /// Gets the main instruction in the content area.
    /// </summary>
    /// <returns>
    /// A <see cref="string"/> that contains the main instruction in the content area.
    /// </returns>
    /// <remarks>
    /// <para>
    /// A value of <see cref="string.Empty"/> indicates that no text is displayed.
    /// </para>
    /// <para>
    /// The maximum length of the text is 256 characters.
    /// </para>
    /// </remarks>
    public string MainInstruction { get; init; }

    /// <summary>
    /// Gets the title of the dialog window.
    /// </summary>
    /// <returns>
    /// A <see cref="string"/> that contains the title of the dialog window.
    /// </returns>
    /// <remarks>
    /// <para>
    /// A value of <see cref="string.Empty"/> indicates that no title is displayed.
    /// </para>
    /// <para>
    /// The maximum length of the text is 256 characters.
    /// </para>
    /// </remarks>
    public string Title { get; init; }

    /// <summary>
    /// Gets the verification text.
    /// </summary>
    /// <returns>
    /// A <see cref="string"/> that contains the verification text.
    /// </returns>
    /// <remarks>
    /// <para>
    /// A value of <see cref="string.Empty"/> indicates that no text is displayed.
    /// </para>
    /// <para>
    /// The maximum length of the text is 256 characters.
    /// </para>
    /// </remarks>
    public string VerificationText { get; init; }
}
