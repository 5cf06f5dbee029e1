using System;

namespace Microsoft.CodeAnalysis
{
	/// <summary>
	/// Indicates that the compiler can emit a definition of this type into any
	/// assembly that uses this type.
	/// </summary>
	/// <remarks>
	/// Adding this attribute to a type has no effect on source generators.
	/// </remarks>
	[AttributeUsage(validOn: AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Interface | AttributeTargets.Delegate, Inherited = false)]
	internal sealed class EmbeddedAttribute : Attribute;
}
