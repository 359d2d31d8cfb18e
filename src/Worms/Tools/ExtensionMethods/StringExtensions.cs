using System;
using System.Linq;

namespace Worms.Tools.ExtensionMethods
{
    /// <summary>
    /// String helpers that accept null. CI compares ignoring case, CS compares case-sensitively;
    /// both are ordinal.
    /// </summary>
    public static class StringExtensions
    {
        public static bool IsNullOrEmpty(this string value) { return string.IsNullOrEmpty(value); }
        public static bool IsNullOrWhiteSpace(this string value) { return string.IsNullOrWhiteSpace(value); }
        public static bool IsEqualToCI(this string value, string other) { return string.Equals(value, other, StringComparison.OrdinalIgnoreCase); }
        public static bool IsNotEqualToCS(this string value, string other) { return !string.Equals(value, other, StringComparison.Ordinal); }
        public static bool IsInCI(this string value, params string[] values) { return values.Any(value.IsEqualToCI); }
    }
}
