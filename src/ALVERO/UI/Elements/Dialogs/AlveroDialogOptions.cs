using ALVERO.UI.Elements.Dialogs.Primitives;
using ALVERO.UI.Internals;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.Json.Serialization;

namespace ALVERO.UI.Elements.Dialogs;

/// <summary>
/// Presents options for the behavior of an <see cref="IAlveroDialog"/> instance.
/// </summary>
public record AlveroDialogOptions : IAlveroDialogOptions
{
	/// <summary>
	/// Indicates the owner of a modal dialog instance launched in display mode.
	/// </summary>
	public IAlveroWindowContainer? ParentWindow { get; set; }

	/// <summary>
	/// Provides descriptions of non-default commands that the user can execute from the dialog.
	/// </summary>
	public List<AlveroDialogButton> Buttons { get; } = [];

	/// <summary>
	/// Explicit implementation exposes the mutable list to IAlveroDialogOptions readers as read-only
	/// without a copy, so later additions to Buttons are still seen through the interface.
	/// </summary>
	IReadOnlyList<AlveroDialogButton> IAlveroDialogOptions.Buttons => this.Buttons;

	/// <summary>
	/// Specifies the predefined commands that the user can execute from the dialog.
	/// </summary>
	public HashSet<AlveroDialogCommonButton> CommonButtons { get; } = [];

	/// <summary>
	/// The set keeps each common button at most once; adding a duplicate is ignored rather than
	/// shown twice.
	/// </summary>
	IReadOnlySet<AlveroDialogCommonButton> IAlveroDialogOptions.CommonButtons => this.CommonButtons;

	/// <summary>
	/// Provides the main content text of the dialog.
	/// </summary>
	public AlveroDialogMarkupSection? Content { get; set; }

	/// <summary>
	/// Indicates the default <see cref="AlveroDialogCommonButton"/> for the user to execute by
	/// default from the dialog.
	/// </summary>
	public AlveroDialogCommonButton DefaultButton { get; set; }

	/// <summary>
	/// Provides instructive text to display when the footer content (see the <see
	/// cref="ExpandedText"/> property) is hidden.
	/// </summary>
	public string? ExpandButtonCaption { get; set; }

	/// <summary>
	/// Provides toggled or hidden content to show in the dialog footer when it is expanded or
	/// displayed.
	/// </summary>
	public AlveroDialogMarkupSection? ExpandedText { get; set; }

	/// <summary>
	/// Provides properties and behavior modifiers for the dialog.
	/// </summary>
	public HashSet<AlveroDialogFlag> Flags { get; } = [AlveroDialogFlag.NoDefaultRadioButton];

	/// <summary>
	/// Flags starts with NoDefaultRadioButton, so callers who want a default radio button must
	/// remove it rather than only add flags.
	/// </summary>
	IReadOnlySet<AlveroDialogFlag> IAlveroDialogOptions.Flags => this.Flags;

	/// <summary>
	/// Specifies the icon to display next to the footer text. (See the <see cref="FooterText"/>
	/// property.)
	/// </summary>
	public AlveroDialogIcon FooterIcon { get; set; }

	/// <summary>
	/// Provides a text footer to display in the dialog.
	/// </summary>
	public AlveroDialogMarkupSection? FooterText { get; set; }

	/// <summary>
	/// Specifies the icon to display next to the main instruction content in the dialog.
	/// </summary>
	public AlveroDialogIcon MainIcon { get; set; }

	/// <summary>
	/// Provides a short summary and preamble displayed in the dialog.
	/// </summary>
	public string? MainInstruction { get; set; }

	/// <summary>
	/// Provides a window caption.
	/// </summary>
	public string? Title { get; set; }

	/// <summary>
	/// Provides text for a verification checkbox.
	/// </summary>
	public string? VerificationText { get; set; }

	/// <summary>
	/// Provides a callback action that is invoked when a dialog instance is instantiated. The
	/// callback may further handle events and modify the dialog.
	/// </summary>
	[JsonIgnore]
	public Action<IAlveroDialog>? OnDialogCreated { get; set; } = DefaultOnDialogCreated;

	/// <summary>
	/// The three null! arguments are overwritten by the initializer below with arrays built from
	/// Buttons, CommonButtons and Flags; missing text sections become empty strings so the message
	/// never carries nulls.
	/// </summary>
	internal AlveroUIDialogOptions Serialize() => new(null!, null!,
		this.Content?.ToString() ?? string.Empty,
		(byte)this.DefaultButton,
		this.ExpandButtonCaption ?? string.Empty,
		this.ExpandedText?.ToString() ?? string.Empty,
		null!,
		(byte)this.FooterIcon,
		this.FooterText?.ToString() ?? string.Empty,
		(byte)this.MainIcon,
		this.MainInstruction ?? string.Empty,
		this.Title ?? string.Empty,
		this.VerificationText ?? string.Empty)
	{
		Buttons = this.Buttons.Select(btn => btn.Serialize()).ToArray(),
		CommonButtons = this.CommonButtons.Select(cbtn => (byte)cbtn).ToArray(),
		Flags = this.Flags.Select(flag => (byte)flag).ToArray(),
	};

	/// <summary>
	/// Assigned as the default OnDialogCreated; replacing or clearing that property drops the
	/// link-opening behavior unless the new callback subscribes its own handler.
	/// </summary>
	private static void DefaultOnDialogCreated(IAlveroDialog dialog)
	{
		dialog.HyperlinkClicked += DefaultOnHyperlinkClicked;
	}

	/// <summary>
	/// A default handler for <see cref="IAlveroDialog.HyperlinkClicked"/>: On hyperlink-click, opens
	/// the hyperlink in the default browser app that can handle the URL.
	/// </summary>
	private static void DefaultOnHyperlinkClicked(object? sender, AlveroDialogHyperlinkEventArgs e)
	{
		// A handler registered earlier that set Cancel stops the link from being opened here.
		if (e.Cancel) return;
		// Relative or malformed addresses fail TryCreate and are ignored silently.
		if (Uri.TryCreate(e.HRef, UriKind.Absolute, out var uri))
		{
			// Only web and mail schemes are handed to the shell; any other scheme such as file is
			// never launched.
			if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps ||
				uri.Scheme == Uri.UriSchemeMailto)
			{
				// UseShellExecute is required on .NET Core and later for a URL to open in the
				// registered handler instead of being treated as an executable path.
				Process.Start(new ProcessStartInfo(uri.ToString()) {
					UseShellExecute = true,
				});
			}
		}
	}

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
		// Same layout as the button record: "AlveroDialogOptions { members }" with the trailing space
		// added only when members were printed.
		var sb = new StringBuilder();
		sb.Append($"{nameof(AlveroDialogOptions)}");
		sb.Append(" { ");
		if (this.PrintMembers(sb)) sb.Append(' ');
		sb.Append('}');
		return sb.ToString();
	}
}
