/*
 * Export context for Firebird: it narrows the base context's connection, transaction and scope to
 * their Firebird types by casting, and adds them to the record's printed form. Equality and
 * hashing defer to the base record, so the narrowed properties add nothing to comparison.
 */
using PelteVia.Data.Firebird.Serialization.Internals;
using PelteVia.Data.Serialization;
using PelteVia.Data.Serialization.Internals;
using FirebirdSql.Data.FirebirdClient;

namespace PelteVia.Data.Firebird.Serialization
{
	public record FbExportContext : DbExportContext
		{
    public FbExportContext(IDbSerializationScope scope, IDbSerializationOptions options) : base(scope, options)
      {
      }

    /// <summary>
    /// The cast throws InvalidCastException if the base connection is not an FbConnection; the same
    /// holds for Transaction and Scope.
    /// </summary>
    public new FbConnection Connection => (FbConnection)base.Connection;
   
    public new FbTransaction Transaction => (FbTransaction)base.Transaction;


    public new FbCommandScope Scope => (FbCommandScope)base.Scope;

    public override string ToString()
      {
      var sb = new System.Text.StringBuilder();
      sb.Append(nameof(FbExportContext));
      sb.Append(" { ");
      if (PrintMembers(sb))
      { sb.Append(' '); }
      sb.Append('}');
      return sb.ToString();
      }

    protected override bool PrintMembers(System.Text.StringBuilder builder)
      {
      if (base.PrintMembers(builder))
      { builder.Append(", "); }
      builder.Append("Connection = "); builder.Append(Connection);
      builder.Append(", Transaction = "); builder.Append(Transaction);
      builder.Append(", Scope = "); builder.Append(Scope);
      return true;
      }
    public override int GetHashCode()
      {
      return base.GetHashCode();
      }
    public virtual bool Equals(FbExportContext? other)
      {
      return (object)this == other || base.Equals(other);
      }

    /// <summary>
    /// Copy constructor used by with-expressions.
    /// </summary>
    protected FbExportContext(FbExportContext original) : base(original)
      {
      }
    }
  }
