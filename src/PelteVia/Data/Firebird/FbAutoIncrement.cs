/*
 * Describes a Firebird auto-increment column as a sequence plus a BEFORE INSERT trigger, and
 * renders the SQL that creates both. FbAutoIncrement only builds text; FbAutoIncrementCommands
 * carries the two commands made from that text and enumerates them with the sequence first, the
 * order in which they have to run.
 */
using FirebirdSql.Data.FirebirdClient;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace PelteVia.Data.Firebird;

public readonly record struct FbAutoIncrement
  {
  public FbIdentifier TableName => _table;
  public FbIdentifier ColumnName => _column;
  public FbIdentifier SequenceName => _sequenceName;
  public FbIdentifier TriggerName => _triggerName;

  private readonly FbIdentifier _table;
  private readonly FbIdentifier _column;
  private readonly FbIdentifier _sequenceName;
  private readonly FbIdentifier _triggerName;

  public FbAutoIncrement(FbIdentifier tableName, FbIdentifier columnName, [AllowNull] FbIdentifier? sequenceName = default, [AllowNull] FbIdentifier? triggerName = default)
    {
    _table = tableName;
    _column = columnName;
    // Default names come from the identifiers: for a table and column that format as ORDERS and
    // ID, the sequence is G_ORDERS_ID and the trigger TG_ORDERS_ID. The sequence field must be set
    // first, because the next line reads it through SequenceName.
    _sequenceName = sequenceName ?? $"G_{tableName}_{columnName}";
    _triggerName = triggerName ?? $"T{SequenceName}";
    }

  public string GetCreateSequenceSql()
    {
    return $"CREATE SEQUENCE {SequenceName}";
    }
  public string GetCreateTriggerSql()
    {
    // The trigger assigns the next sequence value only when the inserted value is null or 0; any
    // other explicit value is kept.
    return $"CREATE TRIGGER {TriggerName} for {TableName} ACTIVE BEFORE INSERT POSITION 0 AS\r\n   BEGIN\r\n     IF (COALESCE(NEW.{ColumnName}, 0) = 0) THEN\r\n     BEGIN\r\n       NEW.{ColumnName} = gen_id({SequenceName}, 1);\r\n     END\r\n   END;";
    }

  public override string ToString()
    {
    return GetCreateSequenceSql() + ";\n" + GetCreateTriggerSql() + ";";
    }

  private bool PrintMembers(StringBuilder builder)
    {
    builder.Append("TableName = "); builder.Append(TableName.ToString());builder.Append(", ");
    builder.Append("ColumnName = "); builder.Append(ColumnName.ToString());builder.Append(", ");
    builder.Append("SequenceName = "); builder.Append(SequenceName.ToString());builder.Append(", ");
    builder.Append("TriggerName = "); builder.Append(TriggerName.ToString());
    return true;
    }

  }

public readonly  record struct FbAutoIncrementCommands(FbCommand CreateSequenceCommand, FbCommand CreateTriggerCommand) : IEnumerable<FbCommand>
  {
  public IEnumerator<FbCommand> GetEnumerator()
    {
    // The trigger body names the sequence, so the sequence command is yielded first.
    yield return CreateSequenceCommand;
    yield return CreateTriggerCommand;
    }

  System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
    return GetEnumerator();
    }
  }
