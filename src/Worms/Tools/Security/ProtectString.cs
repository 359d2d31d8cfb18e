using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace Worms.Tools.Security
{
    /// <summary>
    /// Keeps a SecureString as Base64 text encrypted for the current user, for storage in config
    /// files and the registry. Null or empty on either side means no password.
    /// </summary>
    public static class ProtectString
    {
        public static string EncryptString(SecureString value)
        {
            if (value == null || value.Length == 0) return "";
            var bytes = Encoding.Unicode.GetBytes(ToPlain(value));
            return Convert.ToBase64String(ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser));
        }

        public static SecureString DecryptString(string value)
        {
            if (string.IsNullOrEmpty(value)) return null;
            var bytes = ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser);
            var result = new SecureString();
            foreach (var c in Encoding.Unicode.GetString(bytes)) result.AppendChar(c);
            result.MakeReadOnly();
            return result;
        }

        internal static string ToPlain(SecureString value)
        {
            if (value == null) return "";
            var ptr = Marshal.SecureStringToGlobalAllocUnicode(value);
            try { return Marshal.PtrToStringUni(ptr, value.Length); }
            finally { Marshal.ZeroFreeGlobalAllocUnicode(ptr); }
        }
    }
}
