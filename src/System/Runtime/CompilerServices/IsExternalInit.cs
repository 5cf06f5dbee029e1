/*
 * Supplies the marker type that C# init accessors, used above, require.
 */
using System.ComponentModel;

namespace System.Runtime.CompilerServices;

[EditorBrowsable(EditorBrowsableState.Never)]
internal class IsExternalInit
{
}
