using System.Security;

namespace Worms.Tools.Security
{
    /// <summary>
    /// Compares the contents of two SecureStrings. Null counts as an empty password.
    /// </summary>
    public static class CompareSecureString
    {
        public static bool IsEqual(SecureString first, SecureString second)
        {
            return ProtectString.ToPlain(first) == ProtectString.ToPlain(second);
        }
    }
}
