/*
 * Composes Firebird GRANT text for one grantee from FbTablePermission values, which write their
 * own privilege-and-table part. Setting any property through init clears the cached text, so it is
 * rebuilt on the next ToString.
 */
using FirebirdSql.Data.FirebirdClient;
using System;
using System.Linq;
using System.Text;
using System.Threading;

namespace PelteVia.Data.Firebird.Security
{
	/// <summary>
	/// Builds one GRANT statement, or one EXECUTE BLOCK for several; the text is cached after the
	/// first ToString call.
	/// </summary>
	public struct FbGrantSql
		{
		string? _asSql;

		FbIdentifier _grantedBy;

		FbIdentifier _fbUser;

		FbTablePermission[] _tablePermissions;

		static readonly FbIdentifier Public = "PUBLIC";

    public FbGrantSql(FbIdentifier fbUser, params FbTablePermission[] tablePermissions)
			{			
			if (fbUser.Validate().Not())
				throw new ArgumentNullException(nameof(fbUser));

      FbUser = fbUser;			
			TablePermissions = tablePermissions;			
			}

    /// <summary>
    /// With no grantee given, the permissions go to PUBLIC.
    /// </summary>
    public FbGrantSql(params FbTablePermission[] tablePermissions) : this(Public, tablePermissions)
      {
      }

    public FbIdentifier GrantedBy 
      { 
      readonly get => _grantedBy;
      init { _grantedBy = value; _asSql = null; }
      }

    public FbIdentifier FbUser { readonly get => _fbUser; init { _fbUser = value; _asSql = null; } }

    public FbTablePermission[] TablePermissions { readonly get => _tablePermissions; init { _tablePermissions = value; _asSql = null; } }
    

    public override string? ToString()
      {
      // No permissions gives null rather than an empty statement.
      if (TablePermissions.Length == 0)
				return null;

			var asSql = Interlocked.CompareExchange(ref _asSql, null, null);

			if (asSql is not null)
				return asSql;
			
			var sb = new StringBuilder();

			// A Firebird GRANT names one table, so several permissions get a GRANT each, run
			// together by one EXECUTE BLOCK.
			var several = TablePermissions.Length > 1;
			if (several)
				sb.Append("EXECUTE BLOCK AS BEGIN ");

			foreach (var permission in TablePermissions)
				{
				var grant = new StringBuilder("GRANT ");

				permission.AppendTo(grant);			

				grant.Append(" TO ");

				grant.Append((string)FbUser);

				if (GrantedBy.Validate())
					{
					grant.Append(" GRANTED BY ");
					grant.Append((string)GrantedBy);
					}

				// Inside EXECUTE BLOCK each GRANT becomes a quoted string, so its single quotes
				// are doubled. For identifiers that cast to A, B and U, Select(A) and Insert(B)
				// give EXECUTE BLOCK AS BEGIN EXECUTE STATEMENT 'GRANT SELECT ON A TO U'; EXECUTE
				// STATEMENT 'GRANT INSERT ON B TO U'; END.
				sb.Append(several ? $"EXECUTE STATEMENT '{grant.Replace("'", "''")}'; " : grant.ToString());
				}

			if (several)
				sb.Append("END");

			asSql = sb.ToString();

			Interlocked.Exchange(ref _asSql, asSql);

			return asSql;
			}

		
		public static implicit operator string?(FbGrantSql grantSql)
			{
			return grantSql.ToString();			
			}

		}
	}
