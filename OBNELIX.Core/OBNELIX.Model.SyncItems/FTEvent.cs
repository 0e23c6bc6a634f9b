/*
 * Models a calendar event for sync as a SyncItem whose changeable data sit in SyncField wrappers,
 * and expands its recurrence rules into concrete dates. Occurrences walks period by period through
 * PeriodStart and PeriodCandidates, which use MonthDays and MonthDay to resolve month-day and
 * weekday codes, then filters the dates by start, UNTIL and COUNT. The instance methods track
 * modified and deleted occurrences and collect readable change records for GetDetails. They also
 * hook the event into SyncItem's clone, compare and missing-data steps, with ExtractMissingData
 * and ApplyMissingData left for subclasses to override.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Optional;

namespace OBNELIX.Model.SyncItems
{
    public class FTEvent : SyncItem
    {
        /// <summary>
        /// Indexed by (int)DayOfWeek, so Sunday is 0; the RRULE codes in ByDay and WKST are matched
        /// against these entries.
        /// </summary>
        private static readonly string[] DayCodes = { "SU", "MO", "TU", "WE", "TH", "FR", "SA" };

        /// <summary>
        /// Filled by AddUpdatedField and appended to the full descriptor by GetDetails until
        /// ResetUpdatedFields empties it. CloneInternal copies properties only, so a clone starts
        /// with no records.
        /// </summary>
        private readonly List<string> updatedFields = new List<string>();

        public override ItemType ItemType => ItemType.Event;

        public Option<string> IcalUid { get; set; }
        public string UniqueId { get; set; }
        public bool IsFloating { get; set; }
        public bool IsFloatingFullySupported { get; set; }
        public bool IsAllDayEvent { get; set; }
        public string OlsonStartTZID { get; set; }
        public string OlsonEndTZID { get; set; }
        public DateTime DateCreated { get; set; }
        public string BackupProperties { get; set; }
        public bool ResetExceptionsOnUpdate { get; set; }

        public SyncListField<FTAttachment> Attachments { get; set; } = new SyncListField<FTAttachment>();
        public SyncField<OccurrenceType> EventOccurrenceType { get; set; } = new SyncField<OccurrenceType>();
        public SyncField<string> RecurringMasterProviderId { get; set; } = new SyncField<string>();
        public SyncField<DateTime> OriginalStartDate { get; set; } = new SyncField<DateTime>();
        public SyncField<DateTime> StartDateTime { get; set; } = new SyncField<DateTime>();
        public SyncField<DateTime> EndDateTime { get; set; } = new SyncField<DateTime>();
        public SyncField<TimeZoneInfo> StartTimeZone { get; set; } = new SyncField<TimeZoneInfo>();
        public SyncField<TimeZoneInfo> EndTimeZone { get; set; } = new SyncField<TimeZoneInfo>();
        public SyncField<string> Location { get; set; } = new SyncField<string>();
        public SyncField<ResponseStatus> EventResponseStatus { get; set; } = new SyncField<ResponseStatus>();
        public SyncField<Importance> EventImportance { get; set; } = new SyncField<Importance>();
        public SyncListField<FTAlarm> Alarms { get; set; } = new SyncListField<FTAlarm>();
        public SyncListField<DateTime> DeletedOccurrences { get; set; } = new SyncListField<DateTime>();
        public SyncListField<DateTime> ModifiedOccurrences { get; set; } = new SyncListField<DateTime>();
        public SyncField<BusyStatus> EventBusyStatus { get; set; } = new SyncField<BusyStatus>();
        public SyncField<string> URL { get; set; } = new SyncField<string>();
        public SyncField<FTOrganizer> Organizer { get; set; } = new SyncField<FTOrganizer>();
        public SyncListField<FTAttendee> RequiredAttendees { get; set; } = new SyncListField<FTAttendee>();
        public SyncListField<FTAttendee> OptionalAttendees { get; set; } = new SyncListField<FTAttendee>();
        public SyncListField<FTAttendee> ResourceAttendees { get; set; } = new SyncListField<FTAttendee>();

        /// <summary>
        /// An unset EventOccurrenceType reads as default(OccurrenceType), which is Single, so a new
        /// event counts as single and not as an exception.
        /// </summary>
        public bool IsSingle => EventOccurrenceType.FieldValue == OccurrenceType.Single;
        public bool IsRecurringMaster => EventOccurrenceType.FieldValue == OccurrenceType.Master;
        public bool IsException => EventOccurrenceType.FieldValue == OccurrenceType.Exception;
        public bool IsSingleOrMaster => !IsException;
        /// <summary>
        /// A list that is set but empty does not make a meeting, because HasValues needs at least
        /// one attendee.
        /// </summary>
        public bool IsMeeting => RequiredAttendees.HasValues || OptionalAttendees.HasValues || ResourceAttendees.HasValues;

        // an iCalendar UID usable as the file name of the item on the service
        public static string CleanupIcalUId(string icalUid)
        {
            // Keeps ASCII letters and digits plus '-', '_', '.' and '@'. Example: "ab c/é1@x"
            // becomes "abc1@x", since the space, the slash and the non-ASCII letter are dropped.
            var result = new string(icalUid.Where(x => char.IsLetterOrDigit(x) && x < 128 || "-_.@".IndexOf(x) >= 0).ToArray());
            // When nothing survives, a new GUID string is used, so such input gives a different
            // name on each call.
            return result.Length > 0 ? result : Guid.NewGuid().ToString();
        }

        // Dates of the occurrences of the pattern from start on, in the kind of start. A UTC start recurs on the wall clock of timeZone;
        // other starts (and all-day events) on their own clock. An unbounded pattern stops after ten years; one with parts
        // that are not expanded gives none.
        public static IEnumerable<DateTime> Occurrences(FTRecurrencePattern pattern, DateTime start, TimeZoneInfo timeZone, bool isAllDay)
        {
            if (pattern.HasUnexpandedParts)
            {
                yield break;
            }
            // Only a timed UTC start is shifted into timeZone. All-day events and local or
            // unspecified starts are expanded as they are, and timeZone is then not used.
            var zone = !isAllDay && start.Kind == DateTimeKind.Utc ? timeZone : null;
            var local = zone != null ? TimeZoneInfo.ConvertTimeFromUtc(start, zone) : start;
            // Example: an unbounded rule starting 2024-03-05 09:00 considers candidates up to
            // 2034-03-05 09:00. A rule with COUNT or UNTIL may run for a hundred years.
            var horizon = local.AddYears(pattern.Count.HasValue || pattern.Until.HasValue ? 100 : 10);
            // An INTERVAL of zero or below is treated as 1.
            var interval = Math.Max(1, pattern.Interval);
            var count = 0;
            // Each step jumps interval periods, so WEEKLY with INTERVAL=2 visits week offsets 0,
            // 2, 4 and so on. The loop ends once a period starts after the horizon.
            for (var period = 0; PeriodStart(pattern.Frequency, local, period * interval) <= horizon; period++)
            {
                var candidates = PeriodCandidates(pattern, local, period * interval);
                // PeriodCandidates returns null for any FREQ it does not expand, already on the
                // first period, so such a rule yields no dates.
                if (candidates == null)
                {
                    yield break;
                }
                // Candidates before the start are dropped. Example: a monthly rule on day 1
                // started on the 5th first yields the next month's 1st. Sorting keeps the output
                // ascending within each period.
                foreach (var candidate in candidates.Where(x => x >= local && x <= horizon).OrderBy(x => x))
                {
                    // A wall-clock time that falls in a daylight-saving gap does not exist in the
                    // zone, so it is moved forward one hour before conversion back to UTC.
                    var occurrence = zone != null
                        ? TimeZoneInfo.ConvertTimeToUtc(zone.IsInvalidTime(candidate) ? candidate.AddHours(1) : candidate, zone)
                        : DateTime.SpecifyKind(candidate, start.Kind);
                    // A date-only UNTIL compares calendar dates, so UNTIL=20240110 still keeps a
                    // 23:00 occurrence on 10 January. A UTC UNTIL is compared with the UTC
                    // occurrence, and any other UNTIL with the wall-clock candidate.
                    if (pattern.Until.HasValue && (pattern.UntilIsDate ? candidate.Date > pattern.Until.Value.Date
                        : pattern.Until.Value.Kind == DateTimeKind.Utc && occurrence.Kind == DateTimeKind.Utc ? occurrence > pattern.Until.Value : candidate > pattern.Until.Value))
                    {
                        yield break;
                    }
                    yield return occurrence;
                    // Only yielded dates are counted, that is, those at or after the start and
                    // within UNTIL.
                    if (pattern.Count.HasValue && ++count >= pattern.Count.Value)
                    {
                        yield break;
                    }
                }
            }
        }

        /// <summary>
        /// Records the original start of the given exception, creating the list on first use. A
        /// date already in the list is added again.
        /// </summary>
        public void AddException(FTEvent exception)
        {
            if (ModifiedOccurrences.FieldValue == null)
            {
                ModifiedOccurrences.FieldValue = new List<DateTime>();
            }
            ModifiedOccurrences.FieldValue.Add(exception.OriginalStartDate.FieldValue);
        }

        // whether source brings back occurrences this item has deleted
        public bool IsListOfExceptionsRestored(FTEvent source)
        {
            // True when any date in this item's DeletedOccurrences is missing from source's list,
            // or source has no list. False when this item has none. Example: here {Jan 1, Jan 8}
            // and in source {Jan 8} gives true.
            return DeletedOccurrences.FieldValue?.Any(x => source.DeletedOccurrences.FieldValue?.Contains(x) != true) == true;
        }

        public void ResetUpdatedFields()
        {
            updatedFields.Clear();
        }

        public void AddUpdatedField(string fieldName, string oldValue, string newValue)
        {
            // Example: ("Location", "A", "B") records "Location: 'A' -> 'B'".
            updatedFields.Add(string.Format("{0}: '{1}' -> '{2}'", fieldName, oldValue, newValue));
        }

        public bool ValidateTimeZoneResult(string sourceName, string olsonTzId, TimeZoneInfo timeZone, Exception conversionException, string context,
            bool throwOnFailure)
        {
            // Succeeds only when a zone was resolved and no exception came with it. Otherwise the
            // message is either thrown, with conversionException as the inner exception, or logged
            // as a warning with false returned.
            if (timeZone != null && conversionException == null)
            {
                return true;
            }
            var message = string.Format("Time zone '{0}' of {1} is not known ({2})", olsonTzId, sourceName, context);
            if (throwOnFailure)
            {
                throw new InvalidOperationException(message, conversionException);
            }
            Log.Warn(message);
            return false;
        }

        public virtual BusyStatus GetClientSupportedBusyStatus(BusyStatus status)
        {
            // The base keeps every status; a subclass can map a status to one its client supports.
            return status;
        }

        protected virtual FTEvent ExtractMissingData(FTEvent sourceEvent, MissingDataOptions options)
        {
            // The default null means nothing is kept: SetMissingData then stores null and
            // ReapplyMissingData does nothing.
            return null;
        }

        protected virtual bool ApplyMissingData(FTEvent missingData)
        {
            return false;
        }

        protected override SyncItem CloneInternal()
        {
            // CopyTo copies only properties declared on a type the new FTEvent is, so properties a
            // subclass declares are not carried into this plain FTEvent.
            return CopyTo(new FTEvent());
        }

        protected override SyncItem ExtractMissingDataFrom(SyncItem source, MissingDataOptions options)
        {
            // A source of another item kind gives null, so nothing is kept from it.
            return source is FTEvent sourceEvent ? ExtractMissingData(sourceEvent, options) : null;
        }

        protected override bool ApplyMissingDataFrom(SyncItem missingData)
        {
            // Expects an FTEvent, as the subclass's ExtractMissingData returns; any other SyncItem
            // makes the cast throw.
            return ApplyMissingData((FTEvent)missingData);
        }

        protected override bool HasSameCoreData(SyncItem other)
        {
            // Adds the all-day and floating flags, which are plain properties and so are not seen
            // by the base comparison of SyncField properties.
            return base.HasSameCoreData(other) && other is FTEvent otherEvent && otherEvent.IsAllDayEvent == IsAllDayEvent && otherEvent.IsFloating == IsFloating;
        }

        protected override string GetDetails()
        {
            var details = new StringBuilder();
            // Uses invariant round-trip "o" formatting; unset dates print as DateTime.MinValue and
            // an unset type as Single.
            details.AppendFormat(CultureInfo.InvariantCulture, ", {0} from {1:o} to {2:o}", EventOccurrenceType.FieldValue, StartDateTime.FieldValue, EndDateTime.FieldValue);
            updatedFields.ForEach(x => details.Append(", ").Append(x));
            return details.ToString();
        }

        private static DateTime PeriodStart(string frequency, DateTime local, int offset)
        {
            // DAILY and WEEKLY periods count from the start's date, so a WEEKLY period here begins
            // on the start's weekday and PeriodCandidates aligns it to WKST. MONTHLY counts from
            // the first of the start's month, and every other value from 1 January of the start's
            // year.
            switch (frequency)
            {
                case "DAILY":
                    return local.Date.AddDays(offset);
                case "WEEKLY":
                    return local.Date.AddDays(7 * offset);
                case "MONTHLY":
                    return new DateTime(local.Year, local.Month, 1).AddMonths(offset);
                default:
                    return new DateTime(local.Year, 1, 1).AddYears(offset);
            }
        }

        // the dates of one period (day, week, month or year) that match the BY* parts; null for a frequency not expanded
        private static List<DateTime> PeriodCandidates(FTRecurrencePattern pattern, DateTime local, int offset)
        {
            var periodStart = PeriodStart(pattern.Frequency, local, offset);
            IEnumerable<DateTime> days;
            switch (pattern.Frequency)
            {
                case "DAILY":
                    // A day passes when it matches any BYDAY weekday and any BYMONTHDAY day.
                    // EndsWith ignores ordinals, so "2TU" acts as every Tuesday, and negative
                    // month days count from the end.
                    days = new[] { periodStart }.Where(x => pattern.ByDay.Count == 0 || pattern.ByDay.Any(d => d.EndsWith(DayCodes[(int)x.DayOfWeek])))
                        .Where(x => pattern.ByMonthDay.Count == 0 || pattern.ByMonthDay.Any(d => MonthDay(x.Year, x.Month, d) == x.Day));
                    break;
                case "WEEKLY":
                    var weekStart = (DayOfWeek)Array.IndexOf(DayCodes, pattern.WeekStart);
                    // Steps back to the week start. Example: with WKST=MO and a period start on
                    // Wednesday, (3 - 1 + 7) % 7 = 2 days back, to Monday.
                    var firstDay = periodStart.AddDays(-(((int)periodStart.DayOfWeek - (int)weekStart + 7) % 7));
                    // Without BYDAY, each week contributes only the start's weekday.
                    days = Enumerable.Range(0, 7).Select(x => firstDay.AddDays(x)).Where(x => pattern.ByDay.Count == 0
                        ? x.DayOfWeek == local.DayOfWeek
                        : pattern.ByDay.Any(d => d.EndsWith(DayCodes[(int)x.DayOfWeek])));
                    break;
                case "MONTHLY":
                    // MonthDays takes the days of the period's month and falls back to the start's
                    // day number.
                    days = MonthDays(pattern, periodStart.Year, periodStart.Month, local.Day);
                    break;
                case "YEARLY":
                    // Without BYMONTH a YEARLY rule uses the start's month; with it, each listed
                    // month of the period's year is expanded.
                    days = (pattern.ByMonth.Count > 0 ? pattern.ByMonth : new List<int> { local.Month })
                        .SelectMany(month => MonthDays(pattern, periodStart.Year, month, local.Day));
                    break;
                default:
                    return null;
            }
            // BYMONTH then filters the days of every frequency, and each kept day takes the
            // start's time of day, so all occurrences share the start's clock time.
            return days.Where(x => pattern.ByMonth.Count == 0 || pattern.ByMonth.Contains(x.Month)).Select(x => x.Add(local.TimeOfDay)).ToList();
        }

        // BYMONTHDAY days, else BYDAY days ("2TU": the second Tuesday, "-1FR": the last Friday, "MO": every Monday), else the day of the start
        private static IEnumerable<DateTime> MonthDays(FTRecurrencePattern pattern, int year, int month, int startDay)
        {
            var length = DateTime.DaysInMonth(year, month);
            IEnumerable<int> days;
            if (pattern.ByMonthDay.Count > 0)
            {
                // Negative values count from the end: BYMONTHDAY=-1 in February 2024 gives 29.
                days = pattern.ByMonthDay.Select(x => MonthDay(year, month, x));
            }
            else if (pattern.ByDay.Count > 0)
            {
                days = pattern.ByDay.SelectMany(code =>
                {
                    // The last two characters name the weekday and the rest is an optional signed
                    // ordinal; an unknown weekday code gives -1, which matches no day.
                    var weekDay = Array.IndexOf(DayCodes, code.Substring(code.Length - 2));
                    var all = Enumerable.Range(1, length).Where(x => (int)new DateTime(year, month, x).DayOfWeek == weekDay).ToList();
                    var ordinal = code.Length > 2 ? int.Parse(code.Substring(0, code.Length - 2), CultureInfo.InvariantCulture) : 0;
                    // Example: "-1FR" in May 2024, whose Fridays are 3, 10, 17, 24 and 31, keeps
                    // index 5 + (-1) = 4, the 31st. "2TU" keeps index 1, the second Tuesday.
                    return ordinal == 0 ? all : all.Where((x, i) => ordinal > 0 ? i == ordinal - 1 : i == all.Count + ordinal);
                });
            }
            else
            {
                days = new[] { startDay };
            }
            // Days outside the month are dropped rather than moved, so BYMONTHDAY=31 or a start on
            // the 31st skips 30-day months. Days given more than once collapse to one.
            return days.Where(x => x >= 1 && x <= length).Distinct().Select(x => new DateTime(year, month, x));
        }

        private static int MonthDay(int year, int month, int day)
        {
            // Example: day -2 in a 30-day month gives 30 - 2 + 1 = 29. Day 0 stays 0 and is
            // dropped by MonthDays.
            return day < 0 ? DateTime.DaysInMonth(year, month) + day + 1 : day;
        }
    }
}
