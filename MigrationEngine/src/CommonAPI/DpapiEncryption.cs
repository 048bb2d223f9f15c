using System;
using System.Security.Cryptography;
using System.Text;

namespace CommonAPI
{
    /// <summary>Reads the values the front end protected with DPAPI for the current user.</summary>
    public static class DpapiEncryption
    {
        public static string Decrypt(string b64)
        {
            byte[] plain = ProtectedData.Unprotect(Convert.FromBase64String(b64), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
    }
}
