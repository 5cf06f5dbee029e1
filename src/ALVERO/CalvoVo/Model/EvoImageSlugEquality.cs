/*
 * Graded levels of image slug equality. Each level adds one bit to the one before: 1, then 3, then
 * 7.
 */
namespace ALVERO.CalvoVo.Model;

public enum EvoImageSlugEquality
{
	NotEqual = 0,
	SameOrigin = 1,
	SameOriginAndFile = 3,
	SameOriginFileAndTimestamp = 7
}
