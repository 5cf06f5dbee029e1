/*
 * Serialization options bound to an FbConnection and to agents of type IFbSerializationAgent; the
 * state and behaviour come from the generic base record.
 */
using PelteVia.Data.Serialization;
using FirebirdSql.Data.FirebirdClient;
using System;
using System.Text;
using System.Threading;

namespace PelteVia.Data.Firebird.Serialization;

/// <summary>
/// Options for <see cref="FbSerializer.ExportAsync(System.Text.Json.Utf8JsonWriter, IFbSerializationOptions, CancellationToken)"/> and <see cref="FbSerializer.ImportAsync(System.IO.Stream, IFbSerializationOptions, CancellationToken)"/> methods.
/// </summary>
/// <param name="Connection"></param>
public record FbSerializationOptions(FbConnection Connection) : 
	DbSerializationOptions<FbConnection, IFbSerializationAgent>(Connection), IFbSerializationOptions
  {
  /// <summary>
  /// Produces FbSerializationOptions { ... } with whatever members the base prints.
  /// </summary>
  public override string ToString()
    {
    var sb = new System.Text.StringBuilder();
    sb.Append(nameof(FbSerializationOptions));
    sb.Append(" { ");
    if (PrintMembers(sb))
    { sb.Append(' '); }
    sb.Append('}');
    return sb.ToString();
    }

  protected override bool PrintMembers(System.Text.StringBuilder builder)
    {
    return base.PrintMembers(builder);
    }
  /// <summary>
  /// Hashing and equality defer to the base, so two options records compare as their base state
  /// does.
  /// </summary>
  public override int GetHashCode()
    {
    return base.GetHashCode();
    }
  public virtual bool Equals(FbSerializationOptions? other)
    {
    return (object)this == other || base.Equals(other);
    }

  /// <summary>
  /// Copy constructor used by with-expressions.
  /// </summary>
  protected FbSerializationOptions(FbSerializationOptions original) : base(original)
    {
    }
  }
