/*
 * Helpers that work on a JsonInterpolatedException through its ClassHierarchy: they resolve a
 * local Type, test whether a class name appears in the chain, rethrow the record as its Throwable,
 * and serialize it with default options. Most of them accept a null record.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using PelteVia.Reflection;

namespace PelteVia.RPC.Json;

[EditorBrowsable(EditorBrowsableState.Never)]
public static class JsonInterpolatedExceptionExtensions
{
    public static Type? TryResolveClass(this JsonInterpolatedException? jsonException)
    {
        // Walks from the most derived name outward and returns the first one that Type.GetType can
        // load, or null when none loads.
        foreach(string assemblyQualifiedName in jsonException?.ClassHierarchy ?? Array.Empty<string>())
        {
            var type = Type.GetType(assemblyQualifiedName, throwOnError: false);
            if(type != null) return type;
        }

        return default;
    }

    /// <summary>
    /// Looks for an exact string match among the stored names; a null record yields false.
    /// </summary>
    public static bool IsClassInHierarchy(this JsonInterpolatedException? jsonException, string fullClassName)
        => jsonException != null && jsonException.ClassHierarchy.Contains(fullClassName);

    public static bool IsClassInHierarchy(this JsonInterpolatedException? jsonException, Type exType)
    {
        if(exType == null) throw new ArgumentNullException(nameof(exType));
        if(!exType.IsEqualOrSubclassOf<Exception>())
            throw new ArgumentException($"Il tipo specificato deve corrispondere a o derivare da {typeof(Exception)}.", nameof(exType));
        // Only the full name is compared, so both Type overloads come down to the string check
        // above.
        if(exType.FullName == null) throw new ArgumentException($"Impossibile determinare il nome del tipo specificato.", nameof(exType));

        return jsonException.IsClassInHierarchy(exType.FullName);
    }

    public static bool IsClassInHierarchy<TException>(this JsonInterpolatedException? jsonException)
        where TException : Exception
        => jsonException.IsClassInHierarchy(typeof(TException).FullName ?? typeof(TException).ToString());

    public static void Throw(this JsonInterpolatedException? jex, bool throwIfNull = false)
    {
        if(throwIfNull && jex == null) throw new ArgumentNullException(nameof(jex));
        // Throws the Throwable wrapper, so a catch block sees the record's ClassHierarchy, Data
        // and stack trace; a null record is ignored unless throwIfNull is set.
        if(jex != null) throw jex.AsThrowable();
    }

    public static string ToJson(this JsonInterpolatedException jex) => JsonSerializer.Serialize(jex);
}
