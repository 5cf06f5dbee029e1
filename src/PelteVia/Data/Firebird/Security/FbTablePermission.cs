/*
 * Represents one privilege set on one table, optionally limited to columns, and writes it as the
 * privilege-and-table part of a GRANT statement. FbGrantSql appends the grantee after it.
 */
using FirebirdSql.Data.FirebirdClient;
using System;
using System.Linq;
using System.Text;

namespace PelteVia.Data.Firebird.Security
{
	/// <summary>
	/// For public use.
	/// </summary>
	public readonly struct FbTablePermission
		{
		FbTablePrivileges Privileges { get; }
		FbIdentifier Table { get; }
		FbIdentifier[] Columns { get; }

		public FbTablePermission(FbTablePrivileges privileges, FbIdentifier table, params FbIdentifier[] columns)
			{
			if (table.Validate().Not())
				throw new ArgumentNullException(nameof(table));

			// Only Update and References accept a column list; any other privilege given columns
			// is rejected.
			if (privileges != FbTablePrivileges.Update && privileges != FbTablePrivileges.References && columns.Length != 0)
				throw new ArgumentException($"Non è consentito specificare un set di colonne per `{privileges:F}`", nameof(columns));

			Privileges = privileges;
			Table = table;
			Columns = columns;
			}
			

		public static FbTablePermission All(FbIdentifier table) { return new FbTablePermission(FbTablePrivileges.All, table); }
		public static FbTablePermission Select (FbIdentifier table) { return new FbTablePermission(FbTablePrivileges.Select, table); }
		public static FbTablePermission Delete (FbIdentifier table) { return new FbTablePermission(FbTablePrivileges.Delete, table); }
		public static FbTablePermission Insert (FbIdentifier table) { return new FbTablePermission(FbTablePrivileges.Insert, table); }
		
		public static FbTablePermission Update (FbIdentifier table, params FbIdentifier[] columns) { return new FbTablePermission(FbTablePrivileges.Update, table, columns); }
		public static FbTablePermission References (FbIdentifier table, params FbIdentifier[] columns) { return new FbTablePermission(FbTablePrivileges.References, table, columns); }

		public void AppendTo(StringBuilder sb)
			{
			// All maps to ALL; other values use the enum's flag-style name in upper case, so
			// Update becomes UPDATE and a combination becomes a comma-separated list.
			var privs = Privileges == FbTablePrivileges.All ? "ALL" : Privileges.ToString("F").ToUpperInvariant();
			sb.Append(privs);
			// Columns go in parentheses after the privileges: Update(T, A, B) yields UPDATE (A, B)
			// ON T for identifiers that format as those names.
			if (Columns.Length != 0)
				{				
				sb.Append(" (");
				sb.AppendJoin(", ", Columns);
				sb.Append(')');
				}
			sb.Append(" ON ");
			sb.Append((string)Table);	
			}

		public override string ToString()
			{
			var sb = new StringBuilder();
			AppendTo(sb);
			return sb.ToString();
			}
		}
	}
