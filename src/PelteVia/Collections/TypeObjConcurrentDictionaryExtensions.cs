using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace PelteVia.Collections;

/// <summary>
/// Extensions methods for <see cref="ConcurrentDictionary{TKey, TValue}"/>
/// <br/>Used for collections based on values of different subtypes of <see cref="Type"/>.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public static class TypeObjConcurrentDictionaryExtensions
{
    /// <summary>
    /// Adds a key/value pair to the <see cref="ConcurrentDictionary{TKey, TValue}"/> if the key does not already exist.
    /// </summary>
    /// <typeparam name="T">The type of value to get.</typeparam>
    /// <param name="concurrentDictionary">The dictionary.</param>
    /// <param name="valueFactory">The function used to generate a value for the key.</param>
    /// <returns>The value for the key. This will be either the existing value for the key if the key is already in the dictionary, or the new value if the key was not in the dictionary.</returns>
    public static T GetOrAdd<T>(this ConcurrentDictionary<Type, object> concurrentDictionary, Func<Type, T> valueFactory)
    {
        // The key is always typeof(T), the static type argument, not the runtime type of the
        // value, so a value stored under a base type is not found under its derived type.
        return (T)concurrentDictionary.GetOrAdd(typeof(T), type => valueFactory.Invoke(type));
    }
    /// <summary>
    /// Adds a key/value pair to the <see cref="ConcurrentDictionary{TKey, TValue}"/> if the key does not already exist.
    /// </summary>
    /// <typeparam name="T">The type of value to get.</typeparam>
    /// <typeparam name="TArg">The type of an argument to pass into <paramref name="valueFactory"/>.</typeparam>
    /// <param name="concurrentDictionary">The dictionary.</param>
    /// <param name="valueFactory">The function used to generate a value for the key.</param>
    /// <param name="factoryArgument">An argument value to pass into <paramref name="valueFactory"/>.</param>
    /// <returns>The value for the key. This will be either the existing value for the key if the key is already in the dictionary, or the new value if the key was not in the dictionary.</returns>
    public static T GetOrAdd<T, TArg>(this ConcurrentDictionary<Type, object> concurrentDictionary, Func<Type, TArg, T> valueFactory, TArg factoryArgument)
    {
        // The lambda captures factoryArgument, allocating a closure on each call.
        return concurrentDictionary.GetOrAdd<T>(type => valueFactory.Invoke(type, factoryArgument));
    }

    /// <summary>
    /// Adds a key/value pair to the <see cref="ConcurrentDictionary{TKey, TValue}"/> if the key does not already exist.
    /// </summary>
    /// <typeparam name="T">The type of value to get.</typeparam>
    /// <param name="concurrentDictionary">The dictionary.</param>
    /// <param name="value">The value to be added, if the key does not already exist.</param>
    /// <returns>The value for the key. This will be either the existing value for the key if the key is already in the dictionary, or the new value if the key was not in the dictionary.</returns>
    public static T GetOrAdd<T>(this ConcurrentDictionary<Type, object> concurrentDictionary, T value)
    {
        // The value is boxed to object when T is a value type.
        return (T)concurrentDictionary.GetOrAdd(typeof(T), value);
    }

    /// <summary>
    /// Adds a key/value pair to the <see cref="ConcurrentDictionary{TKey, TValue}"/> if the key does not already exist, or updates a key/value pair in the <see cref="ConcurrentDictionary{TKey, TValue}"/> by using the specified function if the key already exists.
    /// </summary>
    /// <typeparam name="T">The type of value to set.</typeparam>
    /// <param name="concurrentDictionary">The dictionary.</param>
    /// <param name="addValueFactory">The function used to generate a value for the key.</param>
    /// <param name="updateValueFactory">The function used to generate a new value for an existing key, based on the key's existing value</param>
    /// <returns>The new value for the key.  This will be either be the result of <paramref name="addValueFactory"/> (if the key was absent) or the result of <paramref name="updateValueFactory"/>.</returns>
    public static T AddOrUpdate<T>(this ConcurrentDictionary<Type, object> concurrentDictionary, Func<Type, T> addValueFactory, Func<Type, T, T> updateValueFactory)
    {
        // Both factories may run more than once under contention; the update factory receives the
        // stored value cast to T and throws if it has another type.
        return (T)concurrentDictionary.AddOrUpdate(typeof(T), type => addValueFactory.Invoke(type), (type, oldObjValue) => updateValueFactory.Invoke(type, (T)oldObjValue));
    }

    /// <summary>
    /// Adds a key/value pair to the <see cref="ConcurrentDictionary{TKey, TValue}"/> if the key does not already exist, or updates a key/value pair in the <see cref="ConcurrentDictionary{TKey, TValue}"/> by using the specified function if the key already exists.
    /// </summary>
    /// <typeparam name="T">The type of value to get.</typeparam>
    /// <typeparam name="TArg">The type of an argument to pass into <paramref name="addValueFactory"/> and <paramref name="updateValueFactory"/>.</typeparam>
    /// <param name="concurrentDictionary">The dictionary.</param>
    /// <param name="addValueFactory">The function used to generate a value for the key.</param>
    /// <param name="updateValueFactory">The function used to generate a new value for an existing key, based on the key's existing value</param>
    /// <param name="factoryArgument">An argument value to pass into <paramref name="addValueFactory"/> and <paramref name="updateValueFactory"/>.</param>
    /// <returns>The new value for the key. This will be either be the result of <paramref name="addValueFactory"/> (if the key was absent) or the result of <paramref name="updateValueFactory"/> (if the key was present).</returns>
    public static T AddOrUpdate<T, TArg>(this ConcurrentDictionary<Type, object> concurrentDictionary, Func<Type, TArg, T> addValueFactory, Func<Type, T, TArg, T> updateValueFactory, TArg factoryArgument)
    {
        // Forwards through closures that capture factoryArgument for both factories.
        return concurrentDictionary.AddOrUpdate<T>(type => addValueFactory.Invoke(type, factoryArgument), (type, oldValue) => updateValueFactory.Invoke(type, oldValue, factoryArgument));
    }

    /// <summary>
    /// Adds a key/value pair to the <see cref="ConcurrentDictionary{TKey, TValue}"/> if the key does not already exist, or updates a key/value pair in the <see cref="ConcurrentDictionary{TKey, TValue}"/> by using the specified function if the key already exists.
    /// </summary>
    /// <typeparam name="T">The type of value to set.</typeparam>
    /// <param name="concurrentDictionary">The dictionary.</param>
    /// <param name="addValue">The value to be added for the key, if the key does not already exist.</param>
    /// <param name="updateValueFactory">The function used to generate a new value for an existing key, based on the key's existing value</param>
    /// <returns>The new value for the key. This will be either be <paramref name="addValue"/> (if the key was absent) or the result of <paramref name="updateValueFactory"/> (if the key was present).</returns>
    public static T AddOrUpdate<T>(this ConcurrentDictionary<Type, object> concurrentDictionary, T addValue, Func<Type, T, T> updateValueFactory)
    {
        // addValue is stored as is when the key is absent; the update factory runs only when the
        // key exists.
        return (T)concurrentDictionary.AddOrUpdate(typeof(T), addValue, (type, oldObjValue) => updateValueFactory.Invoke(type, (T)oldObjValue));
    }

    /// <summary>
    /// Adds the specified value to the <see cref="ConcurrentDictionary{TKey, TValue}"/> if its type is not found.
    /// </summary>
    /// <typeparam name="T">The type of value to add.</typeparam>
    /// <param name="concurrentDictionary">The dictionary.</param>
    /// <param name="value">The value to add.</param>
    /// <returns><see langword="true"/> if the key/value pair was added to the <see cref="ConcurrentDictionary{TKey, TValue}"/> successfully. <see langword="false"/> if the key already exists.</returns>
    public static bool TryAdd<T>(this ConcurrentDictionary<Type, object> concurrentDictionary, T value)
    {
        // Returns false without replacing anything when typeof(T) is already a key.
        return concurrentDictionary.TryAdd(typeof(T), value);
    }

    /// <summary>
    /// Removes the entry based on value type from the <see cref="ConcurrentDictionary{TKey, TValue}"/>, if existing.
    /// </summary>
    /// <typeparam name="T">The type of value to remove both for key because always <see cref="Type"/> and value casting if <see cref="TryRemove{T}(ConcurrentDictionary{Type, object}, out T, bool)"/> version is called.</typeparam>
    /// <param name="concurrentDictionary">The dictionary.</param>
    /// <returns>
    ///   <see langword="true"/> if the key/value pair type was found (even if the value cast is not possible) and was successfully removed from the <see cref="ConcurrentDictionary{TKey, TValue}"/>; <see langword="false"/> if type wasn't in the <see cref="ConcurrentDictionary{TKey, TValue}"/>.
    /// </returns>
    public static bool TryRemove<T>(this ConcurrentDictionary<Type, object> concurrentDictionary)
    {
        // The removed value is discarded and its type is not checked.
        return concurrentDictionary.TryRemove(typeof(T), out _);
    }

    /// <summary>
    /// Removes the entry based on value type from the <see cref="ConcurrentDictionary{TKey, TValue}"/>, if existing, with fallback enabled and no casting exception check.
    /// </summary>
    /// <typeparam name="T">The type of value to remove both for key because always <see cref="Type"/> and value casting.</typeparam>
    /// <param name="concurrentDictionary">The dictionary.</param>
    /// <param name="removedValue">When this method returns, if the object was removed from the <see cref="ConcurrentDictionary{TKey, TValue}"/>, it contains the removed value, otherwise it contains the default value of the <typeparamref name="T"/> type.</param>
    /// <param name="throwOnInvalidCast">Specifies if a cast exception has to be thrown on value of different type.</param>
    /// <returns>
    ///   <see langword="true"/> if the key/value pair type was found (even if the value cast is not possible) and was successfully removed from the <see cref="ConcurrentDictionary{TKey, TValue}"/>; <see langword="false"/> if type wasn't in the <see cref="ConcurrentDictionary{TKey, TValue}"/>.
    /// </returns>
    public static bool TryRemove<T>(this ConcurrentDictionary<Type, object> concurrentDictionary, out T removedValue, bool throwOnInvalidCast = true)
    {
        // The entry is removed before the cast is tried, so even a failed cast leaves it removed.
        var removed = concurrentDictionary.TryRemove(typeof(T), out var objValue);
        if (removed)
        {
            if (throwOnInvalidCast)
            {
                // Throws InvalidCastException after the removal when the stored value is not a T.
                removedValue = (T)objValue!;
                return true;
            }
            // Without throwing, a value of another type (or null) is removed yet false is
            // returned.
            if (objValue is T value)
            {
                removedValue = value;
                return true;
            }
        }

        removedValue = default!;
        return false;
    }

    /// <summary>
    /// Compares the value of the element that has the specified key with a specified value, and if they are equal, updates the element with a third value.
    /// </summary>
    /// <typeparam name="T">The type of value to set.</typeparam>
    /// <param name="concurrentDictionary">The dictionary.</param>
    /// <param name="value">The new value to put for the specified key if existing value is equal to <paramref name="comparisonValue"/>.</param>
    /// <param name="comparisonValue">The value that is compared to the value of the element that has the specified key.</param>
    /// <returns><see langword="true"/>if the value with type <typeparamref name="T"/> was equal to <paramref name="comparisonValue"/> and was replaced with <paramref name="value"/>; otherwise, <see langword="false"/>.</returns>
    public static bool TryUpdate<T>(this ConcurrentDictionary<Type, object> concurrentDictionary, T value, T comparisonValue)
    {
        // Compares the stored value with comparisonValue using the default equality comparer for
        // object, so a boxed value type compares by Equals rather than by reference.
        return concurrentDictionary.TryUpdate(typeof(T), value, comparisonValue);
    }
}
