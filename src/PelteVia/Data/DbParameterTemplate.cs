/*
 * Keeps one set of parameter settings and copies each change onto every provider parameter it has
 * produced. Build asks the subclass for a new TParameter and records it. From then on, each
 * property setter stores the value in its own field and replays it on every recorded parameter
 * through Set, so an assignment reaches all parameters built before it. Getters read only the
 * template's fields, never the linked parameters.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using PelteVia.Data.Internals;

namespace PelteVia.Data;

public abstract class DbParameterTemplate<TParameter> : DbParameter
    where TParameter : DbParameter
{


    /// <summary>
    /// Parameters handed out by Build. Because this is a HashSet, an instance is recorded once, and
    /// the replay order is not defined.
    /// </summary>
    private readonly HashSet<TParameter> _linkedParameters = new();

    private DbType _dbType = DbType.String;
    private ParameterDirection _direction = ParameterDirection.Input;
    private bool _isNullable;
    private string _parameterName;
    private string _sourceColumn = string.Empty;
    private int _size;
    private bool _sourceColumnNullMapping;
    private object? _value;

    public DbParameterTemplate(string name)
    {
        _parameterName = name;
    }

    /// <summary>
    /// The subclass creates the provider-specific parameter. If it returns the same instance twice,
    /// Build records it only once.
    /// </summary>
    protected abstract TParameter CreateLinkedParameter();

    public TParameter Build()
    {
        var parameter = CreateLinkedParameter();
        _linkedParameters.Add(parameter);
        return parameter;
    }

    public override void ResetDbType()
    {
        ForEach(parameter => { parameter.ResetDbType(); });
    }

    public override DbType DbType
    {
        get => _dbType;
        set => Set(out _dbType, value, parameter => { parameter.DbType = value; });
    }

    public override ParameterDirection Direction
    {
        get => _direction;
        set => Set(out _direction, value, parameter => { parameter.Direction = value; });
    }

    public override bool IsNullable
    {
        get => _isNullable;
        set => Set(out _isNullable, value, parameter => { parameter.IsNullable = value; });
    }

    public override string ParameterName
    {
        get => _parameterName;
        set => Set(out _parameterName, value, parameter => { parameter.ParameterName = value; });
    }

    public override string SourceColumn
    {
        get => _sourceColumn;
        set => Set(out _sourceColumn, value, parameter => { parameter.SourceColumn = value; });
    }

    public override object? Value
    {
        get => _value;
        set => Set(out _value, value, parameter => { parameter.Value = value; });
    }

    public override bool SourceColumnNullMapping
    {
        get => _sourceColumnNullMapping;
        set => Set(out _sourceColumnNullMapping, value,
            parameter => { parameter.SourceColumnNullMapping = value; });
    }

    public override int Size
    {
        get => _size;
        set => Set(out _size, value, parameter => { parameter.Size = value; });
    }

    protected void ForEach(Action<TParameter> action)
    {
        foreach (var linkedParameter in _linkedParameters) action(linkedParameter);
    }

    /// <summary>
    /// Assigns the template's field first, through the out parameter, then runs setter on each
    /// linked parameter. If a setter throws, the field already holds the new value and the
    /// remaining parameters are skipped.
    /// </summary>
    protected void Set<T>(out T localVariable, T value, Action<TParameter> setter)
    {
        localVariable = value;
        foreach (var linkedParameter in _linkedParameters) setter(linkedParameter);
    }
}
