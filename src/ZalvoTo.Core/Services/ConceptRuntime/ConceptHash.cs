using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace ZalvoTo.Core.Services.ConceptRuntime;

/// <summary>
/// Stable concept id of a signature: the first 8 bytes of SHA-256 over its UTF-8 text, read
/// little-endian. The kernel's System.SignatureToId gives the same value in hex.
/// </summary>
public static class ConceptHash
{
    public static ulong Hash64(string signature)
    {
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(signature));
        return BinaryPrimitives.ReadUInt64LittleEndian(digest.AsSpan(0, 8));
    }
}
