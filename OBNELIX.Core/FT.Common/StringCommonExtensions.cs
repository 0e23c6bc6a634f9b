/*
 * Case-insensitive ordinal string equality; two nulls count as equal.
 */
using System;

namespace FT.Common
{
    public static class StringCommonExtensions
    {
        public static bool Is(this string value, string other)
        {
            return string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
        }
    }
}
