using System.ComponentModel;

namespace PelteVia.Reflection;

/// <summary>
///     Fornisce una serie di metodi in grado di facilitare l'utilizzo degli oggetti
///     <see cref="Type" />.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public static class TypeExtensions
{
    /// <summary>
    ///     Ottiene il valore predefinito per un qualsiasi tipo.
    /// </summary>
    /// <param name="type">Il tipo del quale ottenere il valore predefinito.</param>
    /// <exception cref="ArgumentNullException">Il parametro <paramref name="type" /> è <see langword="null" />.</exception>
    /// <returns>
    ///     Un oggetto che rappresenta il valore predefinito per il tipo specificato come parametro.
    /// </returns>
    public static object? GetDefaultValue(this Type type)
    {
        if (type is null)
            throw new ArgumentNullException(nameof(type));

        // Activator.CreateInstance on a value type yields its zeroed default, such as 0 for int;
        // every reference type gives null.
        return type.IsValueType
            ? Activator.CreateInstance(type)
            : null;
    }
    /// <summary>
    ///     Determina se un tipo rappresenta un tipo derivato oppure equivalente (<see langword="this" />) rispetto a
    ///     un tipo specificato (<paramref name="parentType" />).
    /// </summary>
    /// <exception cref="System.ArgumentNullException">
    ///     Uno dei tipi specificati è <see langword="null" />.
    /// </exception>
    public static bool IsEqualOrSubclassOf(this Type type, Type parentType)
    {
        if (type is null)
            throw new ArgumentNullException(nameof(type));
        if (parentType is null)
            throw new ArgumentNullException(nameof(parentType));
        // IsSubclassOf is false for the type itself and for interfaces it implements, so equality
        // is checked separately and interfaces still return false.
        return type == parentType || type.IsSubclassOf(parentType);
    }

    /// <summary>
    ///     Determina se un tipo rappresenta un tipo derivato oppure equivalente (<see langword="this" />) rispetto a
    ///     un tipo specificato (<paramref name="parentType" />).
    /// </summary>
    /// <typeparam name="TParent">
    ///     Il tipo genitore con cui effettuare il confronto.
    /// </typeparam>
    /// <exception cref="ArgumentNullException">
    ///     Il tipo <paramref name="type"/> è <see langword="null"/>.
    /// </exception>
    public static bool IsEqualOrSubclassOf<TParent>(this Type type)
        => IsEqualOrSubclassOf(type, typeof(TParent));

    /// <summary>
    ///     Indica se un indicato tipo derivato e <paramref name="type"/> è una sottoclasse di <typeparamref name="TParent"/>.
    /// </summary>
    /// <param name="type">Il tipo di cui verificare che sia una sottoclasse rispetto a <typeparamref name="TParent"/></param>
    /// <typeparam name="TParent">Il tipo genitore con cui effettuare il confronto</typeparam>
    /// <exception cref="ArgumentNullException">
    ///     Il parametro <paramref name="type"/> è <see langword="null"/>.
    /// </exception>
    public static bool IsSubclassOf<TParent>(this Type type)
    {
        if (type is null)
            throw new ArgumentNullException(nameof(type));
        // Unlike IsEqualOrSubclassOf, TParent itself returns false.
        return type.IsSubclassOf(typeof(TParent));
    }

    /// <summary>
    ///     Ottiene la definizione di tipo generico rispetto al tipo corrente.
    /// </summary>
    /// <param name="type">Il tipo da esaminare.</param>
    /// <returns>
    ///     Il tipo dell'oggetto corrente come parametro generico non specificato.
    ///     <para>
    ///         Se il tipo corrente non è un tipo generico, viene restituito <see langword="null" />.
    ///     </para>
    /// </returns>
    /// <exception cref="ArgumentNullException"><paramref name="type" /> è <see langword="null" />.</exception>
    public static Type? TryGetGenericTypeDefinition(this Type type)
    {
        if (type is null)
            throw new ArgumentNullException(nameof(type));
        // GetGenericTypeDefinition throws on non-generic types, so those return null instead.
        if (!type.IsGenericType)
            return null;

        // For List<int> this gives List<>; an open definition returns itself.
        return type.GetGenericTypeDefinition();
    }

    /// <summary>
    ///     Ottiene la definizione di tipo generico rispetto al tipo corrente.
    /// </summary>
    /// <param name="type">Il tipo da esaminare.</param>
    /// <returns>
    ///     Il tipo dell'oggetto corrente come parametro generico non specificato.
    ///     <para>
    ///         Se il tipo corrente non è un tipo generico, viene restituito lo stesso tipo corrente.
    ///     </para>
    /// </returns>
    /// <exception cref="ArgumentNullException"><paramref name="type" /> è <see langword="null" />.</exception>
    public static Type GetGenericTypeDefinitionOrSelf(this Type type)
    {
        // A null type reaches TryGetGenericTypeDefinition, which throws ArgumentNullException.
        return type.TryGetGenericTypeDefinition() ?? type;
    }
}
