using System;

namespace OBNELIX.Clients.CalDav.Helpers
{
	public static class EqualityHelper
	{
		// a missing and an empty text are the same value
		public static bool StringEquals(string a, string b)
		{
			// The comparison is ordinal, so case counts: "a" differs from "A".
			return string.Equals(a ?? string.Empty, b ?? string.Empty, StringComparison.Ordinal);
		}
	}
}
