/*
 * Marker type that lets init-only setters compile where the framework lacks it.
 */
using System.ComponentModel;

namespace System.Runtime.CompilerServices;

[EditorBrowsable(EditorBrowsableState.Never)]
internal class IsExternalInit
{
}
