/*
 * Returns the lowercase hexadecimal SHA-256 digest of a byte array or of a whole file.
 */
using System.Security.Cryptography;

namespace LadderEditor.Core.Versioning;

public static class ContentHash
{
    public static string Sha256Hex(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }

    public static string Sha256File(string path) => Sha256Hex(File.ReadAllBytes(path));
}
