using System.Diagnostics.CodeAnalysis;

namespace ALVERO.CalvoVo.Model.Primitives;

/// <summary>
/// Non è <see cref="IDictionary{TKey,TValue}"/> perché non si vuole una modifica runtime
/// </summary>
/// <typeparam name="T"></typeparam>
[System.Diagnostics.DebuggerDisplay("{GetValueWithDefaultLanguages()}")]
public class Localized<T> : ILocalized<T> where T : notnull
{
	/// <summary>
	/// Kept private and exposed only as read-only views, so outside this assembly a value can be
	/// added or replaced only through AsWritable or the internal indexer setter.
	/// </summary>
	private readonly Dictionary<IsoCode, T> _dict = new();

	/// <summary>
	/// Internal write access. Assigning an existing IsoCode replaces its value, so each language
	/// holds at most one value.
	/// </summary>
	internal IDictionary<IsoCode, T> AsWritable => _dict;

	/// <summary>
	/// Returns an enumerator that iterates through the collection.
	/// </summary>
	/// <returns>An enumerator that can be used to iterate through the collection.</returns>
	/// <filterpriority>1</filterpriority>
	public IEnumerator<KeyValuePair<IsoCode, T>> GetEnumerator()
	{
		return _dict.GetEnumerator();
	}

	System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
	{
		return ((System.Collections.IEnumerable)_dict).GetEnumerator();
	}

	/// <summary>
	/// Gets the number of elements in the collection.
	/// </summary>
	/// <returns>
	/// The number of elements in the collection. 
	/// </returns>
	public int Count => 
		_dict.Count;

	/// <summary>
	/// Determines whether the read-only dictionary contains an element that has the specified key.
	/// </summary>
	/// <param name="key">The key to locate.</param>
	/// <returns>
	/// true if the read-only dictionary contains an element that has the specified key; otherwise, false.
	/// </returns>
	/// <exception cref="T:System.ArgumentNullException"><paramref name="key"/> is null.</exception>
	public bool ContainsKey(IsoCode key) => 
		_dict.ContainsKey(key);

	/// <summary>
	/// Gets the value that is associated with the specified key.
	/// </summary>
	/// <param name="key">The key to locate.</param>
	/// <param name="value">When this method returns, the value associated with the specified key, if the key is found; otherwise, the default value for the type of the <paramref name="value"/> parameter. This parameter is passed uninitialized.</param>
	/// <returns>
	/// true if the read-only dictionary contains an element that has the specified key; otherwise, false.
	/// </returns>
	/// <exception cref="T:System.ArgumentNullException"><paramref name="key"/> is null.</exception>
	public bool TryGetValue(IsoCode key, [NotNullWhen(true)] out T value) => 
		_dict.TryGetValue(key, out value);

	/// <summary>
	/// Gets the element that has the specified key in the read-only dictionary.
	/// </summary>
	/// <param name="key">The key to locate.</param>
	/// <returns>
	/// The element that has the specified key in the read-only dictionary.
	/// </returns>
	/// <exception cref="T:System.ArgumentNullException"><paramref name="key"/> is null.</exception>
	/// <exception cref="T:System.Collections.Generic.KeyNotFoundException">The property is retrieved and <paramref name="key"/> is not found.</exception>
	public T this[IsoCode key] { get => _dict[key]; internal set => _dict[key] = value; }

	/// <summary>
	/// Gets an enumerable collection that contains the keys in the read-only dictionary.
	/// </summary>
	/// <returns>
	/// An enumerable collection that contains the keys in the read-only dictionary.
	/// </returns>
	public IEnumerable<IsoCode> Keys => 
		_dict.Keys;

	/// <summary>
	/// Gets an enumerable collection that contains the values in the read-only dictionary.
	/// </summary>
	/// <returns>
	/// An enumerable collection that contains the values in the read-only dictionary.
	/// </returns>
	public IEnumerable<T> Values => 
		_dict.Values;

	/// <summary>
	/// Tries the codes in the order given and returns the first one found; Distinct drops repeated
	/// codes. For example, (English, Italian) with only Italian stored returns the Italian value.
	/// If nothing matches, or no codes are passed, it returns any stored value, since Dictionary
	/// enumeration order is not defined. It returns default only when the collection is empty.
	/// </summary>
	public T? GetValueOrFallback(params IsoCode[] isoCodesPriority)
	{
		foreach (IsoCode lang in isoCodesPriority.Distinct())
		{
			if (TryGetValue(lang, out T? value))
				return value;
		}

		// Non esattamente la lingua che volevo ma meglio di niente
		return Values.FirstOrDefault();
	}

	/// <summary>
	/// Italian first, then English, shared by the debugger display and ToString.
	/// </summary>
	private T? GetValueWithDefaultLanguages() => 
		GetValueOrFallback(IsoCode.Italian, IsoCode.English);

	/// <summary>
	/// An empty collection prints as an empty string.
	/// </summary>
	public override string ToString() => 
		GetValueWithDefaultLanguages()?.ToString() ?? String.Empty;
}
