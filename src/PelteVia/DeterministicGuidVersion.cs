namespace PelteVia;

/// <summary>
/// Represents the deterministic GUID version.
/// </summary>
public enum DeterministicGuidVersion {
    /// <summary>
    /// v3 Deterministic Guid
    /// </summary>
    V3 = 3,

    /// <summary>
    /// v5 Deterministic Guid
    /// </summary>
    V5 = 5,

    /// <summary>
    /// SHA-1 name hashing: v5.
    /// </summary>
    Sha1 = V5
}
