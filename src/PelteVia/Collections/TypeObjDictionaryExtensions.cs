using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace PelteVia.Collections;

/// <summary>
/// Extensions methods for <see cref="Dictionary{TKey, TValue}"/>
/// <br/>Used for collections based on values of different subtypes of <see cref="Type"/>.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public static class TypeObjDictionaryExtensions
{
    /// <summary>
    /// Gets the value associated with the specified key for a given type.
    /// </summary>
    /// <typeparam name="T">The type of value to get.</typeparam>
    /// <param name="dictionary">The dictionary.</param>
    /// <param name="value">When this method returns, the value associated with the specified key, if the key is found; otherwise, the default value for the type of the <paramref name="value"/> parameter. This parameter is passed uninitialized.</param>
    /// <param name="throwOnInvalidCast">Specifies if a cast exception has to be thrown on value of different type.</param>
    /// <returns>
    ///   <see langword="true"/> if the <see cref="Type"/> of <typeparamref name="T"/> implements the key; otherwise, <see langword="false"/>.
    /// </returns>
    public static bool TryGet<T>(this IReadOnlyDictionary<Type, object> dictionary, [NotNullWhen(true)] out T? value, bool throwOnInvalidCast = true)
    {
        // The key is always typeof(T), the static type argument, not the runtime type of a value.
        var result = dictionary.TryGetValue(typeof(T), out var objValue);
        return TryGetValue<T>(result, objValue, out value, throwOnInvalidCast);
    }

    /// <summary>
    /// Gets the value associated with the specified key for a given type.
    /// </summary>
    /// <typeparam name="T">The type of value to get.</typeparam>
    /// <param name="dictionary">The dictionary.</param>
    /// <param name="value">When this method returns, the value associated with the specified key, if the key is found; otherwise, the default value for the type of the <paramref name="value"/> parameter. This parameter is passed uninitialized.</param>
    /// <param name="throwOnInvalidCast">Specifies if a cast exception has to be thrown on value of different type.</param>
    /// <returns>
    ///   <see langword="true"/> if the <see cref="Type"/> of <typeparamref name="T"/> implements the key; otherwise, <see langword="false"/>.
    /// </returns>
    public static bool TryGet<T>(this IDictionary<Type, object> dictionary, [NotNullWhen(true)] out T? value, bool throwOnInvalidCast = true)
    {
        // Same lookup as the read-only overload, for types that implement only IDictionary.
        var result = dictionary.TryGetValue(typeof(T), out var objValue);
        return TryGetValue<T>(result, objValue, out value, throwOnInvalidCast);
    }

    /// <summary>
    /// Gets the value associated with the specified key for a given type.
    /// </summary>
    /// <typeparam name="T">The type of value to get.</typeparam>
    /// <param name="dictionary">The dictionary.</param>
    /// <returns>The value associated with the specified key for the key.</returns>
    public static T Get<T>(this IReadOnlyDictionary<Type, object> dictionary)
    {
        // Throws KeyNotFoundException when the type is absent and InvalidCastException when the
        // stored value is not a T.
        return (T)dictionary[typeof(T)];
    }

    /// <summary>
    /// Gets the value associated with the specified key for a given type.
    /// </summary>
    /// <typeparam name="T">The type of value to get.</typeparam>
    /// <param name="dictionary">The dictionary.</param>
    /// <returns>The value associated with the specified key for the key.</returns>
    public static T Get<T>(this IDictionary<Type, object> dictionary)
    {
        return (T)dictionary[typeof(T)];
    }

    /// <summary>
    /// Adds the specified value of type <typeparamref name="T"/> to the dictionary with the specified key for <typeparamref name="T"/> type.
    /// </summary>
    /// <typeparam name="T">The type of value to set.</typeparam>
    /// <param name="dictionary">The dictionary.</param>
    /// <param name="value">The value to add.</param>
    public static void Set<T>(this IDictionary<Type, object> dictionary, T value)
    {
        // Overwrites any existing value for typeof(T); a null value is stored even though the key
        // exists.
        dictionary[typeof(T)] = value!;
    }

    /// <summary>
    /// Adds the specified value of type <typeparamref name="T"/> to the dictionary with the specified key for <typeparamref name="T"/> type.
    /// </summary>
    /// <typeparam name="T">The type of value to add.</typeparam>
    /// <param name="dictionary">The dictionary.</param>
    /// <param name="value">The value to add.</param>
    public static void Add<T>(this IDictionary<Type, object> dictionary, T value)
    {
        // Throws ArgumentException when typeof(T) is already a key.
        dictionary.Add(typeof(T), value!);
    }

    /// <summary>
    /// Removes the entry based on value type from the <see cref="Dictionary{TKey, TValue}"/>, if existing.
    /// </summary>
    /// <typeparam name="T">The type of value to remove both for key because always <see cref="Type"/> and value casting.</typeparam>
    /// <param name="dictionary">The dictionary.</param>
    /// <returns>
    ///   <see langword="true"/> if type is found and is successfully removed; otherwise, <see langword="false"/>. This method also returns <see langword="false"/> if type was not found in the original <see cref="Dictionary{TKey, TValue}"/>.
    /// </returns>
    public static bool Remove<T>(this IDictionary<Type, object> dictionary)
    {
        return dictionary.Remove(typeof(T));
    }

    /// <summary>
    /// Checks if the current dictionary contains a value calculated by the input value type.
    /// </summary>
    /// <param name="dictionary">The dictionary.</param>
    /// <typeparam name="T">The type of value to check.</typeparam>
    /// <returns><see langword="true"/> if the dictionary contains a value based on the specified type, <see langword="false"/> otherwise.</returns>
    public static bool ContainsKey<T>(this IDictionary<Type, object> dictionary)
    {
        return dictionary.ContainsKey(typeof(T));
    }

    /// <summary>
    /// internalResult is the result of the dictionary lookup; objValue holds the value it found.
    /// </summary>
    private static bool TryGetValue<T>(bool internalResult, object? objValue, [NotNullWhen(true)] out T? value, bool throwOnInvalidCast)
    {
        if (internalResult)
        {
            if (throwOnInvalidCast)
            {
                // With the cast check enabled, a value of another type throws here, and a stored
                // null is returned with true.
                value = (T?)objValue;
                return true;
            }
            // Without throwing, a null or a value of another type gives false, as if the key were
            // absent.
            if (objValue is T tValue)
            {
                value = tValue;
                return true;
            }
        }

        value = default;
        return false;
    }
}
