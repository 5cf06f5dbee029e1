using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace PelteVia.Data;

public readonly struct DbCommandDefinitionContext<TParameter>
	where TParameter : DbParameter
{
	public DbCommandDefinitionContext() { }

	/// <summary>
	/// Gets or initializes the setup <see cref="TParameter"/>.
	/// </summary>
	public List<TParameter> Parameters { get; init; } = new();

	/// <summary>
	/// Gets a <see cref="TParameter"/> by its name.
	/// </summary>
	/// <exception cref="InvalidOperationException"></exception>
	public TParameter Param(string name)
	{
		// Names are normalised to carry a leading '@', so "id" and "@id" find the same parameter.
		if (!name.StartsWith('@'))
			name = "@" + name;

		// Single throws when no parameter has this name, and also when two share it.
		return Parameters.Single(p => p.ParameterName == name);
	}

	/// <summary>
	/// Adds a <see cref="TParameter"/> if not present, or asserts validity.
	/// </summary>
	public TParameter Param(TParameter param)
	{
		// This mutates the caller's parameter object, so its ParameterName gains the '@' prefix
		// too.
		if (!param.ParameterName.StartsWith('@'))
			param.ParameterName = "@" + param.ParameterName;

		var paramName = param.ParameterName;
		var knownParam = Parameters.SingleOrDefault(p => p.ParameterName == paramName);

		// The same instance may be registered again and returns quietly. A different instance
		// under an existing name throws.
		if (knownParam is null)
			Parameters.Add(param);
		else if (knownParam != param)
			throw new ArgumentException($"Il parametro `{param.ParameterName}` è già stato definito per questo comando.");
		return param;
	}
}
