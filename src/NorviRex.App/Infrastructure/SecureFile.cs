using System.IO;
using System.Security.Cryptography;
using System.Text;
using NorviRex.Core.Logging;

namespace NorviRex.App.Infrastructure;

/// <summary>Small text files encrypted with DPAPI for the current user, so a copied file is useless elsewhere.</summary>
public static class SecureFile
{
    public static string? Read(string path)
    {
        try
        {
            return File.Exists(path)
                ? Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser))
                : null;
        }
        catch (Exception ex) when (ex is CryptographicException or IOException)
        {
            Log.Warn($"Unreadable protected file {path}: {ex.Message}");
            return null;
        }
    }

    public static void Write(string path, string text) =>
        File.WriteAllBytes(path, ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.CurrentUser));

    public static void Delete(string path) => File.Delete(path);
}
