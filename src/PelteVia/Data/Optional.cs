using System.Diagnostics.CodeAnalysis;

namespace PelteVia.Data;

/// <summary>
/// A value that may or may not have been specified.
/// </summary>
public readonly struct Optional<T>
{
	/// <summary>
	/// Whether a value has been specified.
	/// </summary>
	public readonly bool HasValue;

	/// <summary>
	/// The specified value.
	/// </summary>
	public readonly T Value;

	/// <summary>
	/// Only this constructor sets HasValue, so a default instance, including Unspecified, always
	/// reports no value.
	/// </summary>
	public Optional(T value)
	{
		HasValue = true;
		Value = value;
	}

	/// <summary>
	/// Gets an <see cref="Optional{T}"/> with no specified value.
	/// </summary>
	public static Optional<T> Unspecified { get; } = default;

	/// <summary>
	/// Gets the value, returning whether it has been specified.
	/// </summary>
	public bool TryGetValue([NotNullWhen(true)] out T specifiedValue)
	{
		// When HasValue is false this hands out default(T), so the out value has meaning only when
		// the return is true.
		specifiedValue = Value;
		return HasValue;
	}

	/// <summary>
	/// Lets callers pass a plain T wherever an Optional is expected. Passing null still counts as
	/// specified.
	/// </summary>
	public static implicit operator Optional<T>(T value) => new(value);

	/// <summary>
	/// Converting back never checks HasValue, so an unspecified optional yields default(T) rather
	/// than throwing.
	/// </summary>
	public static implicit operator T(Optional<T> optional) => optional.Value;
}
