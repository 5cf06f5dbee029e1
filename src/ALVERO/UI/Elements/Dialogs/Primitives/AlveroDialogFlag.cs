/*
 * Dialog behaviour options, numbered 0 to 16 in a byte and kept as members of the read-only Flags
 * set in IAlveroDialogOptions.
 */
using System;

namespace ALVERO.UI.Elements.Dialogs.Primitives;

[Flags]
public enum AlveroDialogFlag : byte
{
    /// <summary>
    /// Because its value is 0, this is also default(AlveroDialogFlag).
    /// </summary>
    EnableHyperlinks = 0,
    UseHiconMain = 1,
    UseHiconFooter = 2,
    AllowDialogCancellation = 3,
    UseCommandLinks = 4,
    UseCommandLinksNoIcon = 5,
    ExpandFooterArea = 6,
    ExpandedByDefault = 7,
    VerificationFlagChecked = 8,
    ShowProgressBar = 9,
    ShowMarqueeProgressBar = 10,
    CallbackTimer = 11,
    PositionRelativeToWindow = 12,
    RtlLayout = 13,
    NoDefaultRadioButton = 14,
    CanBeMinimized  = 15,
    SizeToContent   = 16
}
