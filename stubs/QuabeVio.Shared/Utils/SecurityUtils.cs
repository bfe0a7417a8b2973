// Stand-in for QuabeVio.Shared's hashing helpers.
using System.Security.Cryptography;
using System.Text;

namespace QuabeVio.Shared.Utils;

public static class SecurityUtils
{
    /// <summary>Lower-case hex SHA-256 of the UTF-8 text.</summary>
    public static string GetStringSha256Hash(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text ?? "")));
}

public static class FileUtils
{
    /// <summary>Lower-case hex MD5 of the file's bytes.</summary>
    public static string GetFileMd5Hash(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(MD5.HashData(stream));
    }
}
