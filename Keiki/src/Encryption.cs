using System.Security.Cryptography;
using System.Text;

namespace Keiki
{
    /// <summary>
    /// Protects the saved password for the current Windows user with DPAPI; the text is UTF-8.
    /// </summary>
    public class Encryption
    {
        public static byte[] EncryptString(string text)
        {
            return ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.CurrentUser);
        }

        public static string DecryptString(byte[] data)
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser));
        }
    }
}
