/*
 * Read-only description of a task-style dialog: parent, custom and common buttons, text sections,
 * icons, flags and captions, which IAlveroDialogState extends with the outcome.
 */
namespace ALVERO.UI.Elements.Dialogs;

using ALVERO.UI.Elements.Dialogs.Primitives;
using System;
using System.Collections.Generic;

public interface IAlveroDialogOptions
{
    IAlveroWindowContainer? ParentWindow { get; }

    IReadOnlyList<AlveroDialogButton> Buttons { get; }

    /// <summary>
    /// Because this is a set, each common button appears at most once.
    /// </summary>
    IReadOnlySet<AlveroDialogCommonButton> CommonButtons { get; }

    AlveroDialogMarkupSection? Content { get; }

    AlveroDialogCommonButton DefaultButton { get; }

    string ExpandButtonCaption { get; }

    AlveroDialogMarkupSection? ExpandedText { get; }

    IReadOnlySet<AlveroDialogFlag> Flags { get; }

    AlveroDialogIcon FooterIcon { get; }

    AlveroDialogMarkupSection? FooterText { get; }

    AlveroDialogIcon MainIcon { get; }

    string MainInstruction { get; }

    string Title { get; }

    string VerificationText { get; }
}
