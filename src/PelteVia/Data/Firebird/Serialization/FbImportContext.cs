/*
 * Import counterpart of FbExportContext: casts the inherited connection, transaction and scope to
 * FbConnection, FbTransaction and FbCommandScope, and prints them after the base members.
 */
using PelteVia.Data.Firebird.Serialization.Internals;
using PelteVia.Data.Serialization;
using PelteVia.Data.Serialization.Internals;
using FirebirdSql.Data.FirebirdClient;
using System;
using System.Text;

namespace PelteVia.Data.Firebird.Serialization;

public record FbImportContext : DbImportContext
  {
  public FbImportContext(IDbSerializationScope scope, IDbSerializationOptions options) : base(scope, options)
    {
    }

  public new FbConnection Connection => (FbConnection)base.Connection;

  public new FbTransaction Transaction => (FbTransaction)base.Transaction;


  /// <summary>
  /// A scope of any other type makes this getter throw InvalidCastException.
  /// </summary>
  public new FbCommandScope Scope => (FbCommandScope)base.Scope;

  public override string ToString()
    {
    var sb = new System.Text.StringBuilder();
    sb.Append(nameof(FbImportContext));
    sb.Append(" { ");
    if (PrintMembers(sb))
    { sb.Append(' '); }
    sb.Append('}');
    return sb.ToString();
    }

  /// <summary>
  /// Prints the base members first, adding a comma only when the base printed something.
  /// </summary>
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
  /// <summary>
  /// Matches when both references are the same object or when the base record considers them equal.
  /// </summary>
  public virtual bool Equals(FbImportContext? other)
    {
    return (object)this == other || base.Equals(other);
    }

  protected FbImportContext(FbImportContext original) : base(original)
    {
    }
  }
