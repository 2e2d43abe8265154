namespace ALBELOR.Updater;

using System.Security.Cryptography;

public static class MD5Tools
{
    public static string GetMD5Hash(string filePath)
    {
        //a missing file matches no hash, so it is downloaded
        if (!File.Exists(filePath))
            return string.Empty;

        using var stream = File.OpenRead(filePath);
        return Convert.ToHexStringLower(MD5.HashData(stream));
    }

    public static string GetMD5Hash(byte[] data)
    {
        return Convert.ToHexStringLower(MD5.HashData(data));
    }
}
