using System.Data;
using System.Data.Common;
using PelteVia.Data.Internals;

namespace PelteVia.Data;

/// <summary>
/// Opzioni per <see cref="DbDataRowSnapshot" />
/// </summary>
public struct DbDataSnapshotOptions
{
    private static readonly Dictionary<Type, DbDataSnapshotOptions> __driverDefaults = new();

    /// <summary>
    /// Istanzia le opzioni predefinite
    /// </summary>
    /// <param name="defaultOptions">Le opzioni predefinite</param>
    /// <typeparam name="TReader">Il tipo di <see cref="DbDataReader" /></typeparam>
    public static void SetDefaultsFor<TReader>(DbDataSnapshotOptions defaultOptions)
        where TReader : DbDataReader
    {
        // Registering the same reader type again replaces its earlier defaults.
        __driverDefaults[typeof(TReader)] = defaultOptions;
    }

    internal static DbDataSnapshotOptions GetOptions(DbDataReader reader, in DbDataSnapshotOptions options)
    {
        var isCached = false;
        var cachedDefault = default(DbDataSnapshotOptions);
        DbDataSnapshotOptions getOptionsOrDefaults()
        {
            if (isCached)
                return cachedDefault;

            var driverType = reader.GetType();
            // Walks from the reader's runtime type up through base types. The nearest registered
            // type wins, so defaults set for a base reader also apply to derived readers.
            while (driverType != null)
            {
                if (__driverDefaults.TryGetValue(driverType, out var defaultOptions))
                {
                    // Caches the lookup so the base-type walk runs at most once per call, even
                    // when both fields need defaults.
                    isCached = true;
                    cachedDefault = defaultOptions;
                    return defaultOptions;
                }

                driverType = driverType.BaseType;
            }

            // If no type is registered, SchemaMode stays null. FromReader then takes the full
            // reader schema.
            return default;
        }

        var resultingOptions = options;
        // Only SchemaMode and ColumnNameComparer fall back to driver defaults. SchemaFilter and
        // RowSelector are always taken from the caller's options alone.
        resultingOptions.SchemaMode = options.SchemaMode ?? getOptionsOrDefaults().SchemaMode;
        resultingOptions.ColumnNameComparer = options.ColumnNameComparer ?? getOptionsOrDefaults().ColumnNameComparer;
        return resultingOptions;
    }

    /// <summary>
    /// Fornisce il seguente comportamento:
    ///
    /// <code>
    /// (_, column, out value) => {
    ///     value = record.GetValue(column.ColumnOrdinal.Value);
    ///     return true;
    /// }
    /// </code>
    /// </summary>
    internal static bool DefaultRowSelector(IDataRecord record, DbColumn column, out object? value)
    {
        value = record.GetValue(column.ColumnOrdinal!.Value);
        return true;
    }

    /// <summary>
    /// Indica il comportamento da adottare quando il reader non fornisce alcune informazioni sui valori della riga corrente.
    /// </summary>
    public DbDataSnapshotSchemaMode? SchemaMode;

    /// <summary>
    /// Una funzione utilizzata per filtrare dallo <see cref="DbColumn" /> i valori da prendere nell'istanza corrente di <see cref="DbDataReader" />
    /// </summary>
    public Predicate<DbColumn>? SchemaFilter;

    /// <summary>
    /// Richiama la selezione <see cref="KeyValuePair{TKey,TValue}" /> di <see cref="DbColumn"/> e valori da adottare.
    /// </summary>
    public Func<IEnumerable<KeyValuePair<DbColumn, object?>>, IEnumerable<KeyValuePair<DbColumn, object?>>>? RowSelector;

    /// <summary>
    /// Il comparatore usato per i nomi delle colonne.
    /// </summary>
    public StringComparer? ColumnNameComparer;
}
