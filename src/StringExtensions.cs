using System;

namespace Avalanche.Common
{
    public static class StringExtensions
    {
        /// <summary>
        /// Ordinal comparison that ignores case; two nulls are equal.
        /// </summary>
        public static bool EqualsIgnoreCase(this string value, string other)
        {
            return string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
        }
    }
}
