/*
 * Stores and fetches the command behind a defined delegate in a weak table, so the entry lives
 * only as long as the delegate.
 */
using System;
using System.Data.Common;
using System.Runtime.CompilerServices;
using System.ComponentModel;

namespace PelteVia.Data
{
    [EditorBrowsable(EditorBrowsableState.Never)]
		public static class DbCommandScopeExtensions
		{
			public static T GetInnerObject<T>(this DbCommandScope.Defined<T> definedObject) where T : class
			{
				if (DbCommandScope.DefinedObjects.TryGetValue(definedObject, out var obj))
					return (T)obj;

				// Reached for delegates never passed through SetInnerObject.
				throw new ArgumentNullException();
			}

			internal static DbCommandScope.Defined<T> SetInnerObject<T>(this DbCommandScope.Defined<T> definedObject, T obj) where T : class
			{
				DbCommandScope.DefinedObjects.AddOrUpdate(definedObject, obj);
				return definedObject;
			}
		}
}
