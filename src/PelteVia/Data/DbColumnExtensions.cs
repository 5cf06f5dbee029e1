/*
 * Picks a System.Data.DbType for a column by checking its declared CLR type, or a sample value's
 * runtime type, against a fixed table of primitive, date/time, text, binary and XML types; a null
 * result means no mapping was found.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Xml;

namespace PelteVia.Data;

[EditorBrowsable(EditorBrowsableState.Never)]
public static class DbColumnExtensions
{
    [SuppressMessage("ReSharper", "PossibleInvalidOperationException")]
    public static DbType? TryGetDataType(this DbColumn dbColumn, object? value = null)
    {
        // The column's DataType wins and the value's type is used only when DataType is null; if
        // that lookup fails and value is non-null, the value's type is tried again, so a column
        // typed as char with value "abc" first gets null, then String.
        return TryGetDataType(dbColumn.DataType ?? value?.GetType()) ?? (value == null ? null : TryGetDataType(value.GetType()));
    }

    private static DbType? TryGetDataType(Type? type)
    {
        // Arms are tested in order, so any IEnumerable<byte> such as byte[] becomes Binary and
        // char[] reaches String through IEnumerable<char>; matches are exact, so int? or an enum
        // type gives null, and DBNull maps to Object.
        return type switch
        {
            not null when type.IsAssignableTo(typeof(IEnumerable<byte>)) => DbType.Binary,
            not null when type == typeof(bool) => DbType.Boolean,
            not null when type == typeof(byte) => DbType.Byte,
            not null when type == typeof(DateOnly) => DbType.Date,
            not null when type == typeof(DateTime) => DbType.DateTime,
            not null when type == typeof(DateTimeOffset) => DbType.DateTimeOffset,
            not null when type == typeof(decimal) => DbType.Decimal,
            not null when type == typeof(double) => DbType.Double,
            not null when type == typeof(Guid) => DbType.Guid,
            not null when type == typeof(short) => DbType.Int16,
            not null when type == typeof(int) => DbType.Int32,
            not null when type == typeof(long) => DbType.Int64,
            not null when type == typeof(sbyte) => DbType.SByte,
            not null when type == typeof(float) => DbType.Single,
            not null when type == typeof(string) || type.IsAssignableTo(typeof(IEnumerable<char>)) => DbType.String,
            not null when type == typeof(TimeOnly) => DbType.Time,
            not null when type == typeof(ushort) => DbType.UInt16,
            not null when type == typeof(uint) => DbType.UInt32,
            not null when type == typeof(ulong) => DbType.UInt64,
            not null when type.IsAssignableTo(typeof(XmlNode)) => DbType.Xml,
            not null when type == typeof(DBNull) => DbType.Object,
            null => null,
            _ => null
        };
    }
}
