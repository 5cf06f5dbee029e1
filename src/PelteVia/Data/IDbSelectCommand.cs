/*
 * Declares a select command over an IDbCommand whose rows are read through delegate types imported
 * statically from DbSelectCommand<DbCommand, DbDataReader>, so that closed generic type fixes
 * their signatures. Methods come in Fetch, Select and Single groups, each with a synchronous and
 * an asynchronous form.
 */
using PelteVia.Collections;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using static PelteVia.Data.DbSelectCommand<System.Data.Common.DbCommand, System.Data.Common.DbDataReader>;

namespace PelteVia.Data;

/// <summary>
/// Database select command.
/// </summary>
public interface IDbSelectCommand
{
    /// <summary>
    /// Underlying command for this selects.
    /// </summary>
    IDbCommand Command { get; }

    IEnumerable<T> Fetch<T>(EnumerableGenerator<T> generator);
    /// <summary>
    /// The out parameter is assigned by the time the method returns, which is before the returned
    /// sequence is enumerated.
    /// </summary>
    IEnumerable<T> FetchCounted<T>(out long count, CountedEnumerableGenerator<T> generator);
    IAsyncEnumerable<T> FetchAsync<T>(AsyncEnumerableGenerator<T> generator, CancellationToken cancellationToken = default);
    /// <summary>
    /// The async counted form has no out parameter; the count travels with the returned
    /// IAsyncCountableEnumerable instead.
    /// </summary>
    IAsyncCountableEnumerable<T> FetchCountedAsync<T>(AsyncCountedEnumerableGenerator<T> generator, CancellationToken cancellationToken = default);

    IEnumerable<T> Select<T>(EnumerableSelector<T> selector);
    IEnumerable<T> Select<T>(EnumerableOptionalSelector<T> selector);
    IEnumerable<T> SelectCounted<T>(out long count, CountedEnumerableSelector<T> selector);
    IAsyncEnumerable<T> SelectAsync<T>(AsyncEnumerableSelector<T> selector, CancellationToken cancellationToken = default);
    IAsyncEnumerable<T> SelectAsync<T>(AsyncEnumerableOptionalSelector<T> selector, CancellationToken cancellationToken = default);
    IAsyncCountableEnumerable<T> SelectCountedAsync<T>(AsyncCountedEnumerableSelector<T> selector, CancellationToken cancellationToken = default);

    /// <summary>
    /// Single and SingleAsync take the same selector delegates as Select and SelectAsync but return
    /// one value rather than a sequence.
    /// </summary>
    T Single<T>(EnumerableSelector<T> selector);
    Task<T> SingleAsync<T>(AsyncEnumerableSelector<T> selector, CancellationToken cancellationToken = default);
}
