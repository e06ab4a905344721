using System;
using System.Security.Cryptography;
using System.Text;

namespace RUCS2017
{
    /// <summary>
    /// Protects values (tokens) a datasource stores in the registry: ProtectedData in LocalMachine
    /// scope over the UTF-16 text, base64 encoded. aKey, when not empty, is the extra entropy and
    /// must be the same on both sides.
    /// </summary>
    public static class RUCS2017Protection
    {
        public static string EncryptRegistry(string aValue, string aKey)
        {
            byte[] lPlainValue = Encoding.Unicode.GetBytes(aValue ?? "");
            return Convert.ToBase64String(ProtectedData.Protect(lPlainValue, Entropy(aKey), DataProtectionScope.LocalMachine));
        }

        public static string UnencryptRegistry(string aValue, string aKey)
        {
            byte[] lProtectedValue = Convert.FromBase64String(aValue);
            return Encoding.Unicode.GetString(ProtectedData.Unprotect(lProtectedValue, Entropy(aKey), DataProtectionScope.LocalMachine));
        }

        private static byte[] Entropy(string aKey)
        {
            return string.IsNullOrEmpty(aKey) ? null : Encoding.Unicode.GetBytes(aKey);
        }
    }
}
