using System.Buffers.Binary;
using System.Security.Cryptography;

namespace PelteVia;

/// <summary>
/// Name-based GUIDs (RFC 4122, versions 3 and 5): the same namespace and name always give the same GUID.
/// </summary>
public static class DeterministicGuid
{
    public static Guid Create(Guid namespaceId, byte[] name, DeterministicGuidVersion version = DeterministicGuidVersion.V5)
    {
        ArgumentNullException.ThrowIfNull(name);

        // The namespace is hashed in network byte order, followed by the name.
        var data = new byte[16 + name.Length];
        namespaceId.TryWriteBytes(data, bigEndian: true, out _);
        name.CopyTo(data, 16);

        var hash = version switch
        {
            DeterministicGuidVersion.V3 => MD5.HashData(data),
            DeterministicGuidVersion.V5 => SHA1.HashData(data),
            _ => throw new ArgumentOutOfRangeException(nameof(version))
        };

        var bytes = hash.AsSpan(0, 16);
        bytes[6] = (byte)((bytes[6] & 0x0F) | ((int)version << 4));
        bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
        return new Guid(bytes, bigEndian: true);
    }
}
