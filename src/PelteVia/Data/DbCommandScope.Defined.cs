/*
 * Declares the delegate type for defined commands and a weak table linking each delegate to its
 * command.
 */
using System;
using System.Runtime.CompilerServices;
using System.Data.Common;

namespace PelteVia.Data;

public abstract partial class DbCommandScope
{
	internal static readonly ConditionalWeakTable<Delegate, object>
			DefinedObjects = new();

	public delegate T Defined<out T>(params object?[] values);
}
