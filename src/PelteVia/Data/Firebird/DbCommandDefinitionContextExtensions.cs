/*
 * Looks up or adds a Firebird parameter template on a command definition, so repeated requests for
 * one name share a single template as long as they ask for the same FbDbType.
 */
using PelteVia;
using FirebirdSql.Data.FirebirdClient;
using System;
using System.Linq;

namespace PelteVia.Data.Firebird
{
	public static class DbCommandDefinitionContextExtensions
		{
		public static FbParameterTemplate Param(this DbCommandDefinitionContext<FbParameterTemplate> context, string name, FbDbType fbParamType)
			{
			// Names are kept with a leading @, so "Id" and "@Id" refer to the same parameter.
			if (name.StartsWith('@').Not())
				name = "@" + name;

			var p = context.Parameters.SingleOrDefault(p => p.ParameterName == name);

			if (p is null)
        {
				return context.Param(new FbParameterTemplate(name, fbParamType));
        }
			else
        {
				// A second request for a name with a different type is rejected rather than
				// retyping the existing template.
				if (p.FbDbType != fbParamType)
					throw new ArgumentException($"Il parametro `{p.ParameterName}` è già stato definito per questo comando (di tipo {p.FbDbType} anziché {fbParamType}).");

				return p;
        }		
			}
		}
  }
