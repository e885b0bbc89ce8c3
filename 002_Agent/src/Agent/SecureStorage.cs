using System.Security.Cryptography;
using System.Text;

namespace Agent;

/// <summary>
/// Keeps the sign-in token beside the executable, encrypted with DPAPI for the current user, so
/// only that user on that machine can read it back.
/// </summary>
internal static class SecureStorage
{
    private static readonly string FilePath = Path.Combine(AppContext.BaseDirectory, "token.dat");

    /// <summary>Null when nobody is signed in or the file cannot be decrypted.</summary>
    public static string? LoadToken()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            var bytes = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch
        {
            return null;
        }
    }

    public static void SaveToken(string token) =>
        File.WriteAllBytes(FilePath, ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser));

    public static void ClearToken()
    {
        if (File.Exists(FilePath)) File.Delete(FilePath);
    }
}
