/*
 * Wraps an FbCommand in the base safe-command type, passes the wrapped command's connection,
 * transaction and parameters straight through, and offers two static predicates that match
 * specific FbException error codes.
 */
using FirebirdSql.Data.FirebirdClient;
using System;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;

namespace PelteVia.Data.Firebird
{
	public class FbSafeCommand : DbSafeCommand<FbCommand, FbException, FbDataReader>
	{
    public FbSafeCommand([NotNull] FbCommand unsafeCommand, [AllowNull] Predicate<FbException> predicate) : base(unsafeCommand, predicate)
      {
      }

    public FbConnection Connection
      {
      get
        {
        return UnsafeCommand.Connection;
        }
      set
        {
        UnsafeCommand.Connection = value;
        }
      }

    public FbTransaction Transaction 
      {
      get
        {
        return UnsafeCommand.Transaction;
        }
      set
        {
        UnsafeCommand.Transaction = value;
        }
      }

    public virtual FbParameterCollection Parameters
      {
      get
        {
        return UnsafeCommand.Parameters;
        }
      }

    /// <summary>
    /// A property, so every read calls CreateParameter on the wrapped command again and yields a
    /// new parameter.
    /// </summary>
    public FbParameter CreateParameter => UnsafeCommand.CreateParameter();


    /// <summary>
    /// Has the shape of Predicate&lt;FbException&gt;, so it can be passed as the constructor's
    /// predicate; returns true only for the two listed error codes.
    /// </summary>
    public static bool SuppressNoDuplication([NotNull] FbException ex)
      {
      var errCode = ex.ErrorCode;
      return errCode == 335544349 || errCode == 335544665;
      }

    public static bool SuppressIOError([NotNull] FbException ex)
      {
      return ex.ErrorCode == 335544344;
      }
    }
  }
