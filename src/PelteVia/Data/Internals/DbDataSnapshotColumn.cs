/*
 * Builds DbColumn metadata for data snapshots, either by copying another column or from a bare
 * ordinal, optionally with a name and type. The internal factories turn a DbDataReader into one
 * column per field, matching what the Minimal and OnlyOrdinal modes of DbDataSnapshotSchemaMode
 * describe. Every DbColumn property is re-declared with new and an init accessor that forwards to
 * the base property. Because the base setters are protected, this is what lets outside code set
 * them in object initializers.
 */
using System.Data.Common;

namespace PelteVia.Data.Internals;

/// <summary>
/// Custom database column based on another column information.
/// </summary>
public sealed class DbDataSnapshotColumn : DbColumn
{
    /// <summary>
    /// Creates a column based on another one.
    /// </summary>
    /// <param name="original">Source column copied properties from.</param>
    public DbDataSnapshotColumn(DbColumn original)
    {
        // Init accessors may be assigned here because this is a constructor. Each ??= fills a
        // property only while it is still null on this new instance, so for example an original
        // AllowDBNull of false is copied as false, and a null one stays null.
        AllowDBNull ??= original.AllowDBNull;
        BaseCatalogName ??= original.BaseCatalogName;
        BaseColumnName ??= original.BaseColumnName;
        BaseSchemaName ??= original.BaseSchemaName;
        BaseServerName ??= original.BaseServerName;
        BaseTableName ??= original.BaseTableName;

        var value = ColumnName;
        // The pattern rejects both null and empty. A name of "" therefore also falls back to
        // original.ColumnName rather than being kept.
        ColumnName = value is not null and { Length: > 0 } ? value : original.ColumnName;

        ColumnOrdinal ??= original.ColumnOrdinal;
        ColumnSize ??= original.ColumnSize;
        IsAliased ??= original.IsAliased;
        IsAutoIncrement ??= original.IsAutoIncrement;
        IsExpression ??= original.IsExpression;
        IsHidden ??= original.IsHidden;
        IsIdentity ??= original.IsIdentity;
        IsKey ??= original.IsKey;
        IsLong ??= original.IsLong;
        IsReadOnly ??= original.IsReadOnly;
        IsUnique ??= original.IsUnique;
        NumericPrecision ??= original.NumericPrecision;
        NumericScale ??= original.NumericScale;
        UdtAssemblyQualifiedName ??= original.UdtAssemblyQualifiedName;
        DataType ??= original.DataType;
        DataTypeName ??= original.DataTypeName;
    }

    /// <summary>
    /// Creates a column containing an ordinal.
    /// </summary>
    /// <param name="ordinal">Ordinal value.</param>
    public DbDataSnapshotColumn(int ordinal)
    {
        // Only the ordinal is set; every other property keeps its default.
        ColumnOrdinal = ordinal;
    }

    /// <summary>
    /// Creates a column with given ordinal, name and type.
    /// </summary>
    /// <param name="ordinal">Ordinal value.</param>
    /// <param name="name">Name value.</param>
    /// <param name="dataType">Type value.</param>
    public DbDataSnapshotColumn(int ordinal, string name, Type dataType)
        : this(ordinal)
    {
        // The chained this(ordinal) constructor runs first, so the ordinal is set before the name
        // and type.
        ColumnName = name;
        DataType = dataType;
    }

    /// <summary>
    /// Creates one column per reader field, using the index as the ordinal and the name and field
    /// type read from the reader. With FieldCount 3 this gives ordinals 0, 1 and 2; with FieldCount
    /// 0 it gives an empty array.
    /// </summary>
    internal static DbColumn[] CreateMinimal(DbDataReader reader)
    {
        var columns = new DbColumn[reader.FieldCount];
        for (var i = 0; i < columns.Length; i++)
            columns[i] = new DbDataSnapshotColumn(i, reader.GetName(i), reader.GetFieldType(i));
        return columns;
    }

    /// <summary>
    /// Has the same shape as CreateMinimal but reads only FieldCount from the reader, so each
    /// column carries nothing but its ordinal.
    /// </summary>
    internal static DbColumn[] CreateOnlyOrdinals(DbDataReader reader)
    {
        var columns = new DbColumn[reader.FieldCount];
        for (var i = 0; i < columns.Length; i++)
            columns[i] = new DbDataSnapshotColumn(i);
        return columns;
    }

    /// <inheritdoc/>
    public new bool? AllowDBNull
    {
        // Both accessors go straight to the base property, so a value set through an initializer
        // is the same one read through a DbColumn reference.
        get => base.AllowDBNull;
        init => base.AllowDBNull = value;
    }

    /// <inheritdoc/>
    public new string? BaseCatalogName
    {
        get => base.BaseCatalogName;
        init => base.BaseCatalogName = value;
    }

    /// <inheritdoc/>
    public new string? BaseColumnName
    {
        get => base.BaseColumnName;
        init => base.BaseColumnName = value;
    }

    /// <inheritdoc/>
    public new string? BaseSchemaName 
    {
        get => base.BaseSchemaName;
        init => base.BaseSchemaName = value;
    }

    /// <inheritdoc/>
    public new string? BaseServerName
    {
        get => base.BaseServerName;
        init => base.BaseServerName = value;
    }

    /// <inheritdoc/>
    public new string? BaseTableName
    {
        get => base.BaseTableName;
        init => base.BaseTableName = value;
    }

    /// <inheritdoc/>
    public new string? ColumnName
    {
        get => base.ColumnName;
        init => base.ColumnName = value;
    }

    /// <inheritdoc/>
    public new int? ColumnOrdinal
    {
        get => base.ColumnOrdinal;
        init => base.ColumnOrdinal = value;
    }

    /// <inheritdoc/>
    public new int? ColumnSize
    {
        get => base.ColumnSize;
        init => base.ColumnSize = value;
    }

    /// <inheritdoc/>
    public new bool? IsAliased
    {
        get => base.IsAliased;
        init => base.IsAliased = value;
    }

    /// <inheritdoc/>
    public new bool? IsAutoIncrement
    {
        get => base.IsAutoIncrement;
        init => base.IsAutoIncrement = value;
    }

    /// <inheritdoc/>
    public new bool? IsExpression
    {
        get => base.IsExpression;
        init => base.IsExpression = value;
    }

    /// <inheritdoc/>
    public new bool? IsHidden 
    {
        get => base.IsHidden;
        init => base.IsHidden = value;
    }

    /// <inheritdoc/>
    public new bool? IsIdentity
    {
        get => base.IsIdentity;
        init => base.IsIdentity = value;
    }

    /// <inheritdoc/>
    public new bool? IsKey
    {
        get => base.IsKey;
        init => base.IsKey = value;
    }

    /// <inheritdoc/>
    public new bool? IsLong
    {
        get => base.IsLong;
        init => base.IsLong = value;
    }

    /// <inheritdoc/>
    public new bool? IsReadOnly
    {
        get => base.IsReadOnly;
        init => base.IsReadOnly = value;
    }

    /// <inheritdoc/>
    public new bool? IsUnique
    {
        get => base.IsUnique;
        init => base.IsUnique = value;
    }

    /// <inheritdoc/>
    public new int? NumericPrecision
    {
        get => base.NumericPrecision;
        init => base.NumericPrecision = value;
    }

    /// <inheritdoc/>
    public new int? NumericScale
    {
        get => base.NumericScale;
        init => base.NumericScale = value;
    }

    /// <inheritdoc/>
    public new string? UdtAssemblyQualifiedName
    {
        get => base.UdtAssemblyQualifiedName;
        init => base.UdtAssemblyQualifiedName = value;
    }

    /// <inheritdoc/>
    public new Type? DataType
    {
        // CreateMinimal fills DataType from GetFieldType, while ordinal-only columns leave it
        // unset.
        get => base.DataType;
        init => base.DataType = value;
    }

    /// <inheritdoc/>
    public new string? DataTypeName
    {
        get => base.DataTypeName;
        init => base.DataTypeName = value;
    }
}
