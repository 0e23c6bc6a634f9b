/*
 * Repairs timezone data inside raw iCalendar text. FixCalendarsCollection splits a collection into
 * VCALENDAR components with Tokenize, passes each one to FixCalendar and joins the results,
 * returning the input unchanged on any error. CollectTimeZonesLimits scans TZID-qualified values
 * for the earliest year seen per zone. ParseTimeZone turns VTIMEZONE text into DDay.iCal
 * components through a factory that only tells STANDARD and DAYLIGHT apart. FixCalendarTimeZones
 * then cuts back each matching zone's sub-rules to the limit year.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DDay.iCal;
using DDay.iCal.Serialization;

namespace OBNELIX.Clients.CalDav.Helpers
{
	public partial class iCalendarPreParser
	{
		private static readonly string[] vCalendar = { @"BEGIN:VCALENDAR", @"END:VCALENDAR" };
		private static readonly string[] vTimezone = { @"BEGIN:VTIMEZONE", @"END:VTIMEZONE" };

		public static string FixCalendarsCollection(string originalCalendarsCollection, bool fixSlashesAndNewLine)
		{
			if (originalCalendarsCollection == null)
				return null;
			try
			{
				// parse calendars collection
				var calendarsCollection = new SubString(originalCalendarsCollection);
				string fixedCalendarsCollection = string.Join(string.Empty, calendarsCollection.Tokenize(vCalendar)
					.Select(FixCalendar));
				// Escapes are swapped for placeholder tokens only after the fixing step, and only
				// when the caller asks for it.
				return fixSlashesAndNewLine ? fixedCalendarsCollection.iCalToVariables() : fixedCalendarsCollection;
			}
			catch (Exception)
			{
				// Any failure, such as a component with no END line, returns the original text
				// rather than a partial result.
				return originalCalendarsCollection;
			}
		}

		private static readonly DDay.iCal.Serialization.iCalendar.ComponentSerializer serializer = new DDay.iCal.Serialization.iCalendar.ComponentSerializer();

		private static ICalendarComponent ParseTimeZone(SubString timeZone)
		{
			return ParseTimeZone(timeZone.ToString());
		}

		public static ICalendarComponent ParseTimeZone(string timeZone)
		{
			using (var tr = new StringReader(timeZone))
			{
				var iCalParser = new iCalParser(new iCalLexer(tr));
				var ctx = SerializationContext.Default;
				var factory = new SimplifiedComponentFactory();
				// The simplified factory builds STANDARD and DAYLIGHT children as iCalTimeZoneInfo
				// objects, and FixCalendarTimeZone casts every child to that type.
				return iCalParser.component(ctx, null, factory, null);
			}
		}

		private static bool MatchesTimeZoneId(ICalendarComponent timeZone, string tzId)
		{
			return string.Equals(timeZone.Properties.Get<string>("TZID"), tzId);
		}

		private static void FixCalendarTimeZones(IList<ICalendarComponent> timeZones, Dictionary<string, int> timeZonesLimits)
		{
			// Limits whose TZID has no matching component are skipped, and only the first match
			// for each TZID is fixed.
			foreach (var timeZoneLimit in timeZonesLimits)
			{
				var timeZone = timeZones.FirstOrDefault(tz => MatchesTimeZoneId(tz, timeZoneLimit.Key));
				if (timeZone != null)
					FixCalendarTimeZone(timeZone, timeZoneLimit.Value);
			}
		}

		private static void FixCalendarTimeZone(ICalendarComponent timeZone, int minYear)
		{
			// Groups the sub-rules by Name and keeps each one's starting value from before any
			// edit, since the loop below may move starts.
			var tzStdDst = (from x in timeZone.Children.Cast<iCalTimeZoneInfo>()
							select new { OriginalStart = x.Start.Value, TimeZoneInfo = x })
				.ToLookup(x => x.TimeZoneInfo.Name);

			var tzFilteredChildren = tzStdDst[string.Empty].ToList();

			foreach (var tzGroup in tzStdDst)
			{
				// Walks each group from the newest start to the oldest, keeping children until one
				// starts before minYear.
				var tzOrdered = tzGroup.OrderByDescending(x => x.OriginalStart).ToList();
				DateTime tzLatestOriginalStart = tzOrdered[0].OriginalStart;
				foreach (var tz in tzOrdered)
				{
					tzFilteredChildren.Add(tz);

					var ctzOriginalStart = tz.OriginalStart;
					// An older rule gets its recurrence Until set to the start of the next newer
					// rule, so the rules in a group end where their successor begins.
					if (tzLatestOriginalStart > ctzOriginalStart)
					{
						// adjust end of last tz
						foreach (var lastTzRule in tz.TimeZoneInfo.RecurrenceRules)
							lastTzRule.Until = tzLatestOriginalStart; // nested time is allowed by standatd

						tzLatestOriginalStart = ctzOriginalStart;
					}

					// The first rule older than minYear is moved to start in year minYear - 1.
					// With minYear 2020, a 1987 start is shifted by 32 years to 2019, and every
					// older rule in that group is dropped.
					if (minYear > ctzOriginalStart.Date.Year)
					{
						// prolongate rule to the begining
						tz.TimeZoneInfo.Start.Value = ctzOriginalStart.AddYears(minYear - 1 - ctzOriginalStart.Year);
						break; // we done with this time zone
					}
				}
			}

			// Changes to Until and Start were made on the child objects themselves, so the
			// children are rebuilt only when some were dropped, and they are then re-added oldest
			// first.
			if (timeZone.Children.Count == tzFilteredChildren.Count)
				return; // we haven't change tz at all, we was lazy


			// reinit tz children
			timeZone.Children.Clear();

			foreach (var tz in tzFilteredChildren.OrderBy(x => x.OriginalStart))
				timeZone.Children.Add(tz.TimeZoneInfo);
		}

		private static void CollectTimeZonesLimits(SubString inputString, IDictionary<string, int> knownLimits)
		{
			// This is the shortest text worth scanning: the marker, a one-character id, the colon
			// and four year digits, 6+1+1+4 = 12.
			int minMatchLength = ";TZID=".Length + 1 + 1 + 4;
			if (inputString.Length < minMatchLength)
				return;

			int previousIndex = 0;
			var previousTimeZoneId = string.Empty;
			int minYear = int.MaxValue;

			for (;;)
			{
				int index = inputString.IndexOf(";TZID=", previousIndex, StringComparison.Ordinal);
				if (index < 0)
					break;
				index += ";TZID=".Length;
				previousIndex = inputString.IndexOf(':', index); // to DATESTAMP
				if (previousIndex < 0)
					break;
				var currentTimeZoneId = inputString.Substring(index, previousIndex - index);
				// Skips any non-digits after the colon and reads four digits there. A non-digit
				// year (-1) or 0000 ends the scan.
				index = inputString.IncrementIndexWhile(c => c < '0' || c > '9', ++previousIndex);
				var currentTimeZoneYear = inputString.ReadYear(index);
				if (currentTimeZoneYear <= 0)
					break; // there is more parse issues
				previousIndex = index + 4;

				// Consecutive values with the same TZID keep a running minimum. When the TZID
				// changes, that minimum is stored for the previous zone, and the new zone starts
				// from its stored limit, or from its own year if it is new. For example,
				// ';TZID=A:2019…' followed by ';TZID=A:2015…' leaves A mapped to 2015.
				if (currentTimeZoneId.EqualsTo(previousTimeZoneId))
				{
					if (currentTimeZoneYear < minYear) // the youngest timezone should match end
						minYear = currentTimeZoneYear;
				}
				else
				{
					// new timezone
					if (knownLimits.ContainsKey(previousTimeZoneId))
						knownLimits[previousTimeZoneId] = minYear;
					var currentTimeZoneStr = currentTimeZoneId.ToString();
					// TryGetValue overwrites minYear with the stored limit, or with 0 when the key
					// is missing, and in that case the next lines replace it.
					if (!knownLimits.TryGetValue(currentTimeZoneStr, out minYear))
					{
						knownLimits.Add(currentTimeZoneStr, currentTimeZoneYear);
						minYear = currentTimeZoneYear;
					}
					else if (currentTimeZoneYear < minYear)
						minYear = currentTimeZoneYear;
					previousTimeZoneId = currentTimeZoneStr;
				}
			}

			if (knownLimits.ContainsKey(previousTimeZoneId)) // set limit for last time zone, if any
				knownLimits[previousTimeZoneId] = minYear;
		}

		private class SimplifiedComponentFactory : ICalendarComponentFactory
		{
			public ICalendarComponent Build(string objectName, bool uninitialized)
			{
				// Names are upper-cased so that case is ignored, and generic components carry the
				// upper-cased name.
				var upperObjectName = objectName.ToUpper();
				switch (upperObjectName)
				{
					case "DAYLIGHT":
					case "STANDARD":
						return new iCalTimeZoneInfo(upperObjectName);
					default:
						return new CalendarComponent { Name = upperObjectName };
				}
			}
		}
	}
}
