/*
 * An entity is valid when absent, or when its last update is no later than the snapshot time.
 */
using ALVERO.CalvoVo.Model.Remote;
using System;

namespace ALVERO.CalvoVo.Shops.Internals;

internal static class MappedEntityExtensions
{
    public static bool IsValidForUpdate(this IMappedRemoteEntity? mre, DateTimeOffset snapshottedAt)
    {
        return mre is not { } || mre.LastUpdate <= snapshottedAt;
    }
}
