/*
 * Formats a markup text may have: plain text, HTML or RTF.
 */
namespace ALVERO.CalvoVo.Model.Primitives;

public enum MarkupFormat
{
	PlainText,
	Html,
	Rtf
}
