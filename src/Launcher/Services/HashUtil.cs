/*
 * Returns a file's SHA-256 digest as 64 lowercase hex characters, reading it as a stream.
 */
using System.IO;
using System.Security.Cryptography;

namespace LauncherSolneRo;

public static class HashUtil
{
    public static string ComputeSha256Hex(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }
}
