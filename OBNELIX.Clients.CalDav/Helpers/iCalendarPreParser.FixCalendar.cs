using System.Collections.Generic;
using System.Linq;

namespace OBNELIX.Clients.CalDav.Helpers
{
	public partial class iCalendarPreParser
	{
		/// <summary>
		/// The text comes back unchanged when there are no VTIMEZONE blocks, or when nothing
		/// outside them references a time zone.
		/// </summary>
		private static string FixCalendar(SubString calendar)
		{
			// complement positions are counted from the start of the underlying string
			calendar = new SubString(calendar.ToString());
			// throwIfIsEmpty is false so that a calendar without VTIMEZONE is not an error.
			var timeZoneBlocks = calendar.Tokenize(vTimezone, false).ToList();
			if (timeZoneBlocks.Count == 0)
				return calendar.ToString();

			var rest = SubString.GetComplement(calendar, timeZoneBlocks).ToList();
			var timeZonesLimits = new Dictionary<string, int>();
			foreach (var part in rest)
				CollectTimeZonesLimits(part, timeZonesLimits);
			if (timeZonesLimits.Count == 0)
				return calendar.ToString();

			var timeZones = timeZoneBlocks.Select(ParseTimeZone).ToList();
			FixCalendarTimeZones(timeZones, timeZonesLimits);

			// only the time zones the calendar uses are re-serialized, the others stay as they were
			var fixedBlocks = timeZoneBlocks.Select((block, i) => timeZonesLimits.Keys.Any(tzId => MatchesTimeZoneId(timeZones[i], tzId))
				? new SubString(serializer.SerializeToString(timeZones[i]))
				: block);
			// GetComplement yields one piece before each block, so Shuffle puts each block back in
			// its place. Shrink then rejoins the untouched neighbours into one view.
			return string.Concat(SubString.Shrink(SubString.Shuffle(rest, fixedBlocks)));
		}
	}
}
