/*
 * Protects saved passwords with the user's data protection key (ProtectedData, CurrentUser), so
 * Accounts.xml holds only Base64 ciphertext. Text that cannot be read back gives "".
 */
using System.Security.Cryptography;
using System.Text;

namespace MySQLFront;

internal static class PasswordProtector
{
    public static string Protect(string plain) => plain.Length == 0 ? "" :
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser));

    public static string Unprotect(string stored)
    {
        try
        {
            return stored.Length == 0 ? "" :
                Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser));
        }
        catch { return ""; }
    }
}
