/*
 * Builds a Uri for a SQLite data source by putting it as the path under one shared sqlite: base
 * Uri.
 */
using PelteVia.Net.Http;
using Microsoft.Data.Sqlite;
using System;

namespace PelteVia.Data.SQLite.Internals
{
    internal static class SqliteUriRepresentation
    {
        internal static Uri CreateUri(string dataSource)
            => new RelativeUriBuilder(BaseSqliteUri) { Path = dataSource }.Uri;

        private static readonly Uri BaseSqliteUri = new("sqlite:");
    }
}
