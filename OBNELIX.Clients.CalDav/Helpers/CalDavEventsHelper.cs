using System;
using System.Linq;
using System.Text.RegularExpressions;
using DDay.iCal;
using OBNELIX.Model.SyncItems;

namespace OBNELIX.Clients.CalDav.Helpers
{
	public static class CalDavEventsHelper
	{
		// RFC 5545 3.3.10: INTERVAL is a positive integer; a BYDAY ordinal ("2TU") belongs only to MONTHLY and YEARLY rules
		public static void FixRecurrence(FTRecurrencePattern pattern)
		{
			if (pattern.Interval < 1)
			{
				pattern.Interval = 1;
			}
			if (pattern.Frequency != "MONTHLY" && pattern.Frequency != "YEARLY")
			{
				// The ordinal is stripped, so "-1SU" and "2SU" both become "SU" and then collapse
				// to one entry.
				var days = pattern.ByDay.Select(x => Regex.Replace(x, "^[+-]?[0-9]+", string.Empty)).Distinct().ToList();
				pattern.ByDay.Clear();
				pattern.ByDay.AddRange(days);
			}
		}

		// iCalendar text holds whole seconds, so the value is cut to them to compare equal with what the server returns;
		// a UTC value is written with Z, any other one as a floating time; dateOnly gives a DATE value
		public static iCalDateTime FixICalDateTime(DateTime value, bool dateOnly)
		{
			var kind = value.Kind == DateTimeKind.Utc && !dateOnly ? DateTimeKind.Utc : DateTimeKind.Unspecified;
			// For example, 10:15:30.750 becomes 10:15:30, and a date-only value keeps just the day
			// with Kind Unspecified.
			var result = new iCalDateTime(new DateTime(dateOnly ? value.Date.Ticks : value.Ticks - value.Ticks % TimeSpan.TicksPerSecond, kind));
			if (dateOnly)
			{
				result.HasTime = false;
			}
			return result;
		}
	}
}
