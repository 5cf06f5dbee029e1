using System;

namespace PelteVia.Data.Firebird.Security;

/// <summary>
/// Bit flags, so rights combine with |; None grants nothing.
/// </summary>
[Flags]
public enum FbTablePrivileges {
    None = 0,
    Select = 1 << 0,
    Delete = 1 << 1,
    Insert = 1 << 2,
    Update = 1 << 3,
    References = 1 << 4,

    /// <summary>
    /// Union of every single right above.
    /// </summary>
    All = Select | Delete | Insert | Update | References,

    /// <summary>
    /// The privileges a table of the migration history gets by default: all of them.
    /// </summary>
    Auto = All
}
