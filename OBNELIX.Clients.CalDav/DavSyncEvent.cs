/*
 * Turns the VEVENT components of one iCalendar resource into FTEvent sync items, and carries back
 * the data the server does not keep. EnumerateSyncEvents takes the first component without a real
 * RecurrenceID as the master. It builds that master with the main constructor, then builds each
 * modified occurrence with the master passed in, so the occurrence can reuse the master's floating
 * flag, time zone ids and provider id. The constructor maps times, text, status, priority, alarms,
 * exception dates, attendees and organizer, and records any failure in CreationException instead
 * of throwing. ExtractMissingData and ApplyMissingData move fields the server drops from a source
 * event onto this one. GetBackupProperties and SetBackupProperties store organizer and attendee
 * lines as plain text.
 */
using DDay.iCal;
using System;
using System.Collections.Generic;
using System.Linq;
using OBNELIX.Model.SyncItems;
using OBNELIX.Clients.CalDav.Helpers;
using OBNELIX.Model.SyncItems.Extensions;
using OBNELIX.Helper;
using System.IO;
using Optional;
using System.Xml.Linq;
using Optional.Unsafe;
using OBNELIX.Logging.ExtraErrorsLogger;

namespace OBNELIX.Clients.CalDav
{
    /// <summary>
    /// The main constructor ends in one of three ways: it sets IsWellConstructed to true, it
    /// returns early for a ghost, or it catches a failure and stores it in CreationException.
    /// </summary>
    public class DavSyncEvent : FTEvent
    {
        /// <summary>
        /// ExtractMissingData uses this limit: when the source has more alarms than this, the
        /// sorted reminders after the first two are kept as missing data so they can be restored
        /// later.
        /// </summary>
        public const int SupportedRemindersCount = 2;
		/// <summary>
		/// Both missing-data methods pass this value to AsInvertedSensitivity as the default
		/// sensitivity.
		/// </summary>
		public static string DefaultSensitivity => "public";

		/// <summary>
		/// With no recurrence id, the id comes back unchanged, so a master's provider id equals its
		/// item address. An occurrence gets "id~" followed by its recurrence id from
		/// ToIso8601String(false).
		/// </summary>
		public static string ComposeProviderId(string id, DateTime? recurrenceId = null)
        {
            return recurrenceId.HasValue ? id + "~" + recurrenceId.Value.ToIso8601String(false) : id;
        }

        /// <summary>
        /// Reverses the unique-id form built in the constructor. "X-event-7.ics|abc" starts with
        /// the prefix, so it splits on "|" into fileName "event-7.ics" and providerId "abc". "abc"
        /// has no prefix, so it gives providerId "abc" and fileName "abc.ics".
        /// </summary>
        public static void DecodeProviderId(string complexId, out string fileName, out string providerId)
        {
            if (complexId.StartsWith(ComplexIdPrefix))
            {
                var parts = complexId.Split(ComplexIdSplitter.ToCharArray());
                providerId = parts[1];
                fileName = parts[0].Substring(ComplexIdPrefix.Length);
            }
            else
            {
                providerId = complexId;
                fileName = providerId + ".ics";
            }
        }


        /// <summary>
        /// This is an iterator, so nothing is built until the caller enumerates it. When there is
        /// no master component (the list is null, empty, or holds only occurrences), it yields a
        /// single ghost item whose IsDeleted comes from isDeletion.
        /// </summary>
        public static IEnumerable<DavSyncEvent> EnumerateSyncEvents(CalDavClient client, IUniqueComponentList<IEvent> calendarEvents, string address, FolderInfo folder, bool isDeletion = false, string body = null)
        {

            // The null-conditional lets a null component list fall through to the ghost branch
            // above.
            var davEvent = calendarEvents?.FirstOrDefault(IsMasterOccurrence);
            if (davEvent == null)
            {
                yield return new DavSyncEvent(client, null, folder, address, client.AccountDescription, null, isDeletion);
            }
            else
            {
                var masterSyncItem = new DavSyncEvent(client, davEvent, folder, address, client.AccountDescription);

                // A master judged a ghost is yielded alone, marked deleted and not well
                // constructed, and its modified occurrences are never built.
                if (masterSyncItem.IsGhost())
                {
                    masterSyncItem.IsWellConstructed = false;
                    masterSyncItem.IsDeleted = true;
                    yield return masterSyncItem;
                }
                else if (masterSyncItem.IsSingle)
                {
                    yield return masterSyncItem;
                }
                else
                {
                    // Each occurrence gets the master item so its constructor can inherit the
                    // master's floating flag, Olson time zone ids and ProviderId.
                    var exceptions = calendarEvents.Where(IsModifiedOccurrence)
                        .Select(entry => new DavSyncEvent(client, entry, folder, address, client.AccountDescription, masterSyncItem))
                        .ToList();
						
                    // ToList makes the exceptions list once, so the same instances are attached to
                    // the master and later yielded. They are attached before the master is
                    // yielded, so a consumer sees the master with all its exceptions already in
                    // place.
                    exceptions.ForEach(item => masterSyncItem.AddException(item));
                    yield return masterSyncItem;
                    foreach (var item in exceptions) yield return item;
                }
            }
        }

        /// <summary>
        /// The constructor falls back from LastModified to Created, and then to DateTime.MinValue,
        /// when filling UpdatedDate.
        /// </summary>
        public override bool IsChangeDateTimeAlwaysCorrect => false;

        /// <summary>
        /// CloneInternal uses this empty instance as the target of CopyTo.
        /// </summary>
        public DavSyncEvent()
        {
        }

        /// <summary>
        /// Builds an item known only by its id and optional recurrence id, with an empty attachment
        /// list ready for use.
        /// </summary>
        public DavSyncEvent(string id, DateTime? recurrenceId = null)
        {
            ProviderId = ComposeProviderId(id, recurrenceId);
            Attachments.FieldValue = new List<FTAttachment>();
        }

        /// <summary>
        /// A null davEvent or isDelete set to true makes a ghost. A ghost gets only its folder,
        /// IsDeleted, the item address as ProviderId and an empty UniqueId, and then the
        /// constructor returns. Otherwise the component is mapped field by field. Exceptions need
        /// masterEvent to inherit floating state and time zones; without it, they fall back to
        /// values from their own RecurrenceID.
        /// </summary>
        public DavSyncEvent(CalDavClient client, IEvent davEvent, FolderInfo folder, string itemAddress, string accName, DavSyncEvent masterEvent = null, bool isDelete = false)
        {
            IsFloatingFullySupported = true;
            OriginalSystem = client.SyncSystem;
			Log.ProfilingStartLog("Dav_SyncEvent_Constructor", default(LoggerProfilerType), true);
			try
            {
                var isGhost = davEvent == null || isDelete;
                IsDeleted = isDelete;
                // SomeNotNull gives a None option for a ghost or a component without a UID.
                IcalUid = (davEvent?.UID).SomeNotNull();
                Folders = new List<FolderInfo>
                {
                    folder
                };

                string fileName = null;
                // Path.GetFileName can throw on characters it treats as invalid in a path. The
                // fallback then takes the last '/'-separated segment of the address.
                try
                {
                    fileName = Path.GetFileName(itemAddress);
                }
                catch (Exception)
                {
                    fileName = itemAddress.SplitToElements('/').Last();
                }

                // The UID alone serves as the unique id only when the file name is UID.ics,
                // compared without case ("ABC.ics" with UID "abc" gives "abc"). Otherwise the file
                // name is kept too: "event-7.ics" with UID "abc" gives "X-event-7.ics|abc", which
                // DecodeProviderId parses back.
                var uniqueId = isGhost ? string.Empty : (!string.Equals(fileName, davEvent.UID + ".ics", StringComparison.InvariantCultureIgnoreCase)
                    ? ComplexIdPrefix + fileName + ComplexIdSplitter + davEvent.UID
                    : davEvent.UID);

                bool hasTimeZone;
                if (isGhost || IsMasterOccurrence(davEvent))
                {
                    ProviderId = ComposeProviderId(itemAddress);
                    UniqueId = uniqueId;
                    if (!isGhost)
                    {
                        // Each RRULE is passed through its string form into FTRecurrencePattern.
                        // Its BYHOUR, BYMINUTE and BYSECOND parts are cleared before FixRecurrence
                        // is applied.
                        if (davEvent.RecurrenceRules.Count > 0)
                        {
                            Recurrence.FieldValue = davEvent.RecurrenceRules.Select(rp => new FTRecurrencePattern(rp.ToString())).ToList();
                            Recurrence.FieldValue.ForEach(x => {
                                x.ByHour.Clear();
                                x.ByMinute.Clear();
                                x.BySecond.Clear();
                                CalDavEventsHelper.FixRecurrence(x);
                            });
                            
                            EventOccurrenceType.FieldValue = OccurrenceType.Master;
                        }
                        else
                        {
                            Recurrence.FieldValue = null;
                            EventOccurrenceType.FieldValue = OccurrenceType.Single;
                        }
                    }
                    else
                    {
                        // Returning here leaves every other field at its default, and
                        // IsWellConstructed is not set to true.
                        return;
                    }
                }
                else
                {
                    // The exception follows its master's floating state. Without a master, it
                    // counts as floating when its own RecurrenceID is not in UTC.
                    bool isExMasterEventFloating = masterEvent?.IsFloating ?? !davEvent.RecurrenceID.IsUniversalTime;
                    // The result is either a wall-clock value of Unspecified kind or a UTC value.
                    // The same value feeds the provider id, the "~" suffix of the unique id and
                    // OriginalStartDate.
                    var recurrenceId = ConvertRecurrenceId(davEvent.RecurrenceID, isExMasterEventFloating);
                    ProviderId = ComposeProviderId(itemAddress, recurrenceId);
                    UniqueId = uniqueId + "~" + recurrenceId.ToString();
                    // Without a master object, the item address is used, which equals the master's
                    // ProviderId because ComposeProviderId returns a bare id unchanged.
                    RecurringMasterProviderId.FieldValue = masterEvent != null ? masterEvent.ProviderId : itemAddress;
                    OriginalStartDate.FieldValue = recurrenceId;
                    EventOccurrenceType.FieldValue = OccurrenceType.Exception;
                }

                IsAllDayEvent = davEvent.IsAllDay;

                hasTimeZone = !string.IsNullOrEmpty(davEvent.Start.TZID);
                if (!IsAllDayEvent)
                {
                    // Only timed events recompute IsFloating. All-day events keep whatever
                    // IsFloating value the item already had.
                    IsFloating = !hasTimeZone && !davEvent.Start.IsUniversalTime;
                }

                Exception startTzEx = null, endTzEx = null;

                if (IsFloating)
                {
                    StartDateTime.FieldValue = AsFloating(davEvent.Start);

                    // A floating all-day event whose end has the same date and time as its start,
                    // and whose duration is zero, is widened to one day: its end is set to its
                    // start plus one day.
                    if (IsAllDayEvent && HasSameTime(davEvent.Start, davEvent.End) && davEvent.Duration == TimeSpan.Zero)
                    {
                        EndDateTime.FieldValue = AsFloating(davEvent.Start.AddDays(1));
                    }
                    else
                    {
                        // When DTEND is missing, the end is the start plus DURATION.
                        EndDateTime.FieldValue = AsFloating(davEvent.End ?? (davEvent.Start.Add(davEvent.Duration)));
                    }
                }
                else
                {
                    // A non-floating start without TZID must be in UTC, so "UTC" is used. The
                    // end's TZID falls back to the start's.
                    OlsonStartTZID = hasTimeZone ? davEvent.Start.TZID : "UTC";
                    OlsonEndTZID = hasTimeZone ? davEvent.End?.TZID ?? OlsonStartTZID : "UTC";
                    // An exception with no TZID of its own takes both Olson ids from its master
                    // when the master has a start id.
                    if (!hasTimeZone && IsException)
                    {
                        var masterTzId = masterEvent?.OlsonStartTZID;
                        if (masterTzId != null)
                        {
                            OlsonStartTZID = masterTzId;
                            OlsonEndTZID = masterEvent.OlsonEndTZID;
                        }
                    }
                    // Failed conversions come back through the out exceptions, which
                    // ValidateTimeZoneResult checks for both the start and the end.
                    StartTimeZone.FieldValue = TimeZoneConverter.OlsonTimeZoneToTimeZoneInfo(OlsonStartTZID, out startTzEx);
                    EndTimeZone.FieldValue = TimeZoneConverter.OlsonTimeZoneToTimeZoneInfo(OlsonEndTZID, out endTzEx);
                    ValidateTimeZoneResult("davEvent.Start.TZID", OlsonStartTZID, StartTimeZone.FieldValue, startTzEx, "SyncEvent constructor", true); 
                    ValidateTimeZoneResult("davEvent.End.TZID", OlsonEndTZID, EndTimeZone.FieldValue, endTzEx, "SyncEvent constructor", true);
                    // AdjustICalUTC works out UTC from the resolved TimeZoneInfo. For a missing
                    // DTEND it returns null, so the end falls back to the start plus the duration,
                    // in UTC.
                    var utcStartTimeVariant= AdjustICalUTC(davEvent.Start, StartTimeZone.FieldValue);
                    var utcEndTimeVariant = AdjustICalUTC(davEvent.End, EndTimeZone.FieldValue);
                    StartDateTime.FieldValue = utcStartTimeVariant ?? davEvent.Start.UTC;
                    EndDateTime.FieldValue = utcEndTimeVariant ?? davEvent.Start.Add(davEvent.Duration).UTC;
                
                    // Runs after StartDateTime and EndDateTime are set, because it may shift them
                    // by one hour.
                    CheckHongKongTimezone(davEvent);
                }

                Subject.FieldValue = davEvent.Summary.VariablesToText();
                // Only for the CalDav sync system, the literal subject "NO SUBJECT" becomes an
                // empty subject.
                if (client.SyncSystem == SyncSystem.CalDav && Subject.FieldValue == "NO SUBJECT") {
                    Subject.FieldValue = "";
                }
                Notes.FieldValue = !string.IsNullOrEmpty(davEvent.Description) ? new FTNotes(davEvent.Description.VariablesToText(), false) : null;
                Location.FieldValue = davEvent.Location.VariablesToText();
                // Priority order: LastModified in UTC, then Created converted to universal time,
                // then DateTime.MinValue.
                UpdatedDate = davEvent.LastModified?.UTC ?? davEvent.Created?.Value.ToUniversalTime() ?? DateTime.MinValue;
                DateCreated = davEvent.Created?.Value.ToUniversalTime() ?? DateTime.MinValue;

                // CONFIRMED maps to Accepted and CANCELLED to Declined. Any other status,
                // including a missing one, maps to Tentatively.
                EventResponseStatus.FieldValue = davEvent.Status == EventStatus.Confirmed ? ResponseStatus.Accepted :
                    davEvent.Status == EventStatus.Cancelled ? ResponseStatus.Declined : ResponseStatus.Tentatively;

                // PRIORITY 0 (undefined) maps to None, 1 to 4 to Up, 5 to Normal, and 6 to 9 to
                // Down. For example, 3 gives Up.
                EventImportance.FieldValue = davEvent.Priority == 0 ? Importance.None :
                    davEvent.Priority < 5 ? Importance.Up :
                    davEvent.Priority > 5 ? Importance.Down : Importance.Normal;

                Attachments.FieldValue = client.PrepareAttachments(davEvent);

                // Fills attendees and then the organizer on this item, using the account name.
                new MeetingExtractor(accName)
                    .ExtractAttendees(davEvent, this)
                    .ExtractOrganizer(davEvent, this);

                // Alarms stays null when there are no VALARMs. When there are, only relative
                // triggers are kept, so an event whose alarms are all absolute ends up with an
                // empty list, not null. A relative trigger without a duration becomes a zero
                // offset.
                Alarms.FieldValue = null;
                if (davEvent.Alarms.Count > 0)
                {
                    Alarms.FieldValue = new List<FTAlarm>();
                    var validAlarms = davEvent.Alarms.Where(x =>
                        x.Trigger != null);
                    foreach (var alarm in validAlarms)
                    {
                        if (alarm.Trigger.IsRelative)
                        {
                            var item = new FTAlarm
                            {
                                Action = alarm.Action,
                                Duration = alarm.Trigger.Duration ?? TimeSpan.Zero
                            };
                            Alarms.FieldValue.Add(item);
                        }
                    }
                }

                // EXDATE values are read only for recurring masters. Every period start is
                // converted the same way as the event start: floating, or UTC through
                // StartTimeZone.
                DeletedOccurrences.FieldValue = IsRecurringMaster && davEvent.ExceptionDates?.Count > 0
                    ? davEvent.ExceptionDates.SelectMany(x => x)
                        .Select(period => period.StartTime)
                        .Select(deletedOn => ToDeletedOccurrenceTime(deletedOn)).ToList()
                    : null;

                ModifiedOccurrences.FieldValue = null;

                // A blank or missing CLASS counts as public.
                if (!string.IsNullOrWhiteSpace(davEvent.Class))
                {
                    Sensitivity.FieldValue = davEvent.Class.ToFTSensitivity();
                }
                else
                {
                    Sensitivity.FieldValue = FTSensitivity.Public;
                }
                // Only TRANSPARENT means free; a missing transparency counts as busy.
                EventBusyStatus.FieldValue = davEvent.Transparency != TransparencyType.Transparent ? BusyStatus.Busy : BusyStatus.Free;
                
                URL.FieldValue = davEvent.Properties["URL"]?.Value?.ToString();

                // The sync status comes from the folder's access rights alone.
                Tags = new Tags(ItemType.Event, folder, CalculateSyncStatus(folder, davEvent, accName), null, null);

                // Keeps the raw ORGANIZER and ATTENDEE lines so SetBackupProperties can write them
                // back later.
                BackupProperties = GetBackupProperties(davEvent);

                // For CalDav, a meeting without an organizer gets the account itself as organizer.
                // Any other system throws, and the catch below stores the error, so the item is
                // not marked well constructed.
                if (IsMeeting && Organizer.FieldValue == null)
                {
                    if (client.SyncSystem == SyncSystem.CalDav)
                    {
                        Organizer.FieldValue = new FTOrganizer
                        {
                            Email = accName,
                            DisplayName = accName,
                            IsSelf = true
                        };                     
                    }
                    else
                    {
                        throw new Exception("Meeting came without Organizer");
                    }
                }

                IsWellConstructed = true;
            }
            catch (Exception ex)
            {
                // The error is stored, not rethrown, so EnumerateSyncEvents still yields the item.
                // The debug descriptor is built only if trace logging asks for it.
                CreationException = ex;
                Log.ErrorException("FAILED to CAST Dav Event's data. ProviderId: " + (ProviderId ?? "NULL"), ex, 
                    ExtraErrorInfoCreator.GetExtraErrorInfo(GetType().Name, ex, ExtraErrorKeyword.CopyTo, null, ".ctor"));
                Log.Trace(() => GetDescriptor(FTLogLevel.debug));
            }
        }

        /// <summary>
        /// Corrects a one-hour offset for starts and ends whose iCal text contains "HKST" with a
        /// Hong_Kong zone, or "CST" with a Shanghai zone. If the computed UTC time equals the local
        /// value minus 9 hours instead of minus 8, it is moved forward one hour. For example, local
        /// 10:00 computed as 01:00 becomes 02:00.
        /// </summary>
        private void CheckHongKongTimezone(IEvent davEvent)
        {
            if (davEvent.Start != null)
            {
                if (davEvent.Start.ToString()?.Contains("HKST") == true &&
                    OlsonStartTZID.Contains("Hong_Kong"))
                {
                    var localStart = davEvent.Start.Local;
                    if (localStart.AddHours(-8) != StartDateTime.FieldValue &&
                        localStart.AddHours(-9) == StartDateTime.FieldValue)
                    {
                        StartDateTime.FieldValue = StartDateTime.FieldValue.AddHours(1);
                    }
                }
                else if (davEvent.Start.ToString()?.Contains("CST") == true &&
                    OlsonStartTZID.Contains("Shanghai"))
                {
                    var localStart = davEvent.Start.Local;
                    if (localStart.AddHours(-8) != StartDateTime.FieldValue &&
                        localStart.AddHours(-9) == StartDateTime.FieldValue)
                    {
                        StartDateTime.FieldValue = StartDateTime.FieldValue.AddHours(1);
                    }
                }
            }

            if (davEvent.End != null)
            {
                if (davEvent.End.ToString()?.Contains("HKST") == true &&
                    OlsonEndTZID.Contains("Hong_Kong"))
                {
                    var localEnd = davEvent.End.Local;
                    if (localEnd.AddHours(-8) != EndDateTime.FieldValue &&
                        localEnd.AddHours(-9) == EndDateTime.FieldValue)
                    {
                        EndDateTime.FieldValue = EndDateTime.FieldValue.AddHours(1);
                        return;
                    }
                }
                else if (davEvent.End.ToString()?.Contains("CST") == true && OlsonEndTZID.Contains("Shanghai"))
                {
                    var localEnd = davEvent.End.Local;
                    if (localEnd.AddHours(-8) != EndDateTime.FieldValue &&
                        localEnd.AddHours(-9) == EndDateTime.FieldValue)
                    {
                        EndDateTime.FieldValue = EndDateTime.FieldValue.AddHours(1);
                    }
                }
            }
        }

        /// <summary>
        /// Folders with rights below Update are synced as read-only; all others get no special
        /// status.
        /// </summary>
        private static ItemSyncStatus CalculateSyncStatus(FolderInfo folder, IEvent davEvent, string accountName)
        {
            if (folder.AccessRights < PermissionType.Update)
            {
                return ItemSyncStatus.Read;
            }
            else
            {
                return ItemSyncStatus.None;
            }
        }

        /// <summary>
        /// Keeps the wall-clock value and drops any kind, so the time is not shifted by time zone
        /// conversions.
        /// </summary>
        private static DateTime AsFloating(IDateTime dateTime)
        {
            return DateTime.SpecifyKind(dateTime.Value, DateTimeKind.Unspecified);
        }

        /// <summary>
        /// Check if two <see cref="ICalendarDataType"/> values represent the same date and time.
        /// Timezone should not be checked.
        /// </summary>
        /// <param name="one">The first type to compare to.</param>
        /// <param name="two">The second type to compare to.</param>
        /// <returns>True if <paramref name="one"/> represents the same date and time as <paramref name="two"/></returns>
        private static bool HasSameTime(IDateTime one, IDateTime two)
        {
            // Compares only date, hour and minute, so seconds are ignored. A null on either side
            // gives false.
            return one != null && two != null && one.Date == two.Date
                && one.Day == two.Day && one.Hour == two.Hour && one.Minute == two.Minute;
        }

        /// <summary>
        /// Searches for an indicator of an exception distinguishing it 
        /// from the master occurrence. It is currently based on RecurrenceID
        /// property having a year different from 1.
        /// </summary>
        /// <param name="item">A calendar item to check.</param>
        /// <returns>True if the the calendar item is an exception to a recurrence master.</returns>
        public static bool IsModifiedOccurrence(IRecurrable item)
        {
            return item.RecurrenceID != null && item.RecurrenceID.Year != 1;
        }

        /// <summary>
        /// Checks whether an event is a master event within a recurrences sequence.
        /// Such event cannot be also a recurence exception which is determined by
        /// <see cref="IsModifiedOccurrence"/> method.
        /// </summary>
        /// <param name="item">An item from a VCALENDAR</param>
        /// <returns>True if the the calendar item is a recurring event master.</returns>
        public static bool IsMasterOccurrence(IRecurrable item)
        {
            return !IsModifiedOccurrence(item);
        }

        /// <summary>
        /// Converts a recurrence id to a UTC date-time, or keeps it as a floating one
        /// when the occurrence is floating.
        /// </summary>
        /// <param name="value">Date and time value of the recurrence id.</param>
        /// <param name="isFloating">Whether the recurrence id is to be treated as floating.</param>
        /// <returns>The converted date-time value.</returns>
        private static DateTime ConvertRecurrenceId(IDateTime value, bool isFloating)
        {
            return isFloating ? AsFloating(value) : value.UTC;
        }

        /// <summary>
        /// Converts the wall-clock value to UTC by subtracting the zone's base offset plus the
        /// daylight delta of the first adjustment rule whose date range and daylight window contain
        /// the event. For example, with base +01:00 and a 1 hour delta, 10:00 inside the window
        /// gives 08:00 UTC. A null input returns null.
        /// </summary>
        private static DateTime? AdjustICalUTC(IDateTime iCalDateTime, TimeZoneInfo timeZone)
        {
            if (iCalDateTime != null)
            {
                var adjustedTime = iCalDateTime.Value;
                // To make sure rule.daylight conditions don't crash from DateTimeOffset.MaxValue.UtcDateTime or 
                // DateTimeOffset.MinValue.UtcDateTime.
                var daylightDelta = timeZone.GetAdjustmentRules().FirstOrDefault(x =>
                        x.DateStart < iCalDateTime.UTC && x.DateEnd > iCalDateTime.UTC &&
                        GetDateTimeFromTransitionTime(x.DaylightTransitionStart, GetRuleYearBasedOnEventTime(x, adjustedTime, true)) <= iCalDateTime.UTC &&
                        GetDateTimeFromTransitionTime(x.DaylightTransitionEnd, GetRuleYearBasedOnEventTime(x, adjustedTime, false)) >= iCalDateTime.UTC)?.DaylightDelta 
                        ?? TimeSpan.Zero;
                // SetKindToUtc marks the computed value as UTC so later comparisons and
                // conversions treat it that way.
                var adjustedUTC = adjustedTime.Add(-(timeZone.BaseUtcOffset + daylightDelta)).SetKindToUtc();
                return (iCalDateTime?.UTC != adjustedUTC) ? adjustedUTC : iCalDateTime?.UTC;
            }
            else { return iCalDateTime?.UTC; }
        }

        /// <summary>
        /// Converts <see cref="System.TimeZoneInfo.TransitionTime"/> into a <see cref="DateTime"/>.
        /// See: https://stackoverflow.com/questions/7487329/setting-timezone-information-with-daylight-savings-time-in-c-sharp
        /// </summary>
        /// <param name="transitionTime"><see cref="System.TimeZoneInfo.TransitionTime"/> for start/end.</param>
        /// <param name="year">The year for desired <see cref="DateTime"/>.</param>
        /// <returns>The converted datetime.</returns>
        public static DateTime GetDateTimeFromTransitionTime(TimeZoneInfo.TransitionTime transitionTime, int year)
        {
            // A fixed-date rule names the exact day, so only the year has to be supplied.
            if (transitionTime.IsFixedDateRule)
            {
                return new DateTime(year, transitionTime.Month, transitionTime.Day,
                                    transitionTime.TimeOfDay.Hour,
                                    transitionTime.TimeOfDay.Minute,
                                    transitionTime.TimeOfDay.Second);
            }
            else
            {
                var calendar = System.Globalization.CultureInfo.CurrentCulture.Calendar;
                // A floating rule's week n (1 to 5) starts on day 7n-6, and the target weekday is
                // found by moving forward from there. For example, a month that starts on
                // Wednesday (3), looking for week 2 Sunday (0): 8 + (7 - 3 + 0) = 12, so the 12th.
                int startOfWeek = transitionTime.Week * 7 - 6;
                int firstDayOfWeek = (int)calendar.GetDayOfWeek(new DateTime(year, transitionTime.Month, 1));
                int changeDayOfWeek = (int)transitionTime.DayOfWeek;
                int transitionDay;
                if (firstDayOfWeek <= changeDayOfWeek)
                    transitionDay = startOfWeek + (changeDayOfWeek - firstDayOfWeek);
                else
                    transitionDay = startOfWeek + (7 - firstDayOfWeek + changeDayOfWeek);
                //adjust for months with no fifth week
                if (transitionDay > calendar.GetDaysInMonth(year, transitionTime.Month))
                    transitionDay -= 7;

                return new DateTime(year,
                                    transitionTime.Month,
                                    transitionDay,
                                    transitionTime.TimeOfDay.Hour,
                                    transitionTime.TimeOfDay.Minute,
                                    transitionTime.TimeOfDay.Second);
            }
        }

        /// <summary>
        /// Collects from the source event only the fields this provider loses: busy status,
        /// sensitivity, categories, named required attendees, cloned resource attendees, reminders
        /// beyond the supported count, and an end time zone that differs from the start. Returns
        /// null when nothing was collected.
        /// </summary>
        protected override FTEvent ExtractMissingData(FTEvent sourceEvent, MissingDataOptions options)
        {
            var ftEvent = new FTEvent();
            var anyDataRecovered = false;

            if (sourceEvent.EventBusyStatus.FieldHasValue)
            {
                ftEvent.EventBusyStatus = sourceEvent.EventBusyStatus;
                anyDataRecovered = true;
            }

            anyDataRecovered |= ftEvent.TryAddProperty(obj => obj.Sensitivity, sourceEvent, this, obj => SyncEventHelper.AsInvertedSensitivity(obj, DefaultSensitivity));

            if (sourceEvent.Categories.FieldHasValue)
            {
                ftEvent.Categories = sourceEvent.Categories;
                anyDataRecovered = true;
            }

            if (sourceEvent.RequiredAttendees.FieldHasValue && sourceEvent.RequiredAttendees.FieldValue != null && sourceEvent.RequiredAttendees.FieldValue.Count > 0)
            {
                foreach (var attendee in sourceEvent.RequiredAttendees.FieldValue.Where(x => x.DisplayName != null))
                {
                    // The flag is set only when the list is created, that is, when at least one
                    // attendee has a display name.
                    if (ftEvent.RequiredAttendees.FieldValue == null)
                    {
                        ftEvent.RequiredAttendees.FieldValue = new List<FTAttendee>();
                        anyDataRecovered = true;
                    }
                    ftEvent.RequiredAttendees.FieldValue.Add(attendee);
                }
            }

            if (sourceEvent.ResourceAttendees.HasValues)
            {
                ftEvent.ResourceAttendees.FieldValue = sourceEvent.ResourceAttendees.FieldValue
                    .Select(x => x.Clone() as FTAttendee).ToList();
                anyDataRecovered = true;
            }

            if (sourceEvent.Alarms.FieldHasValue && sourceEvent.Alarms.FieldValue != null)
            {
                var sourceAlerts = sourceEvent.GetActualReminders();
                if (sourceAlerts != null && sourceAlerts.Any())
                {
                    // Only reminders beyond the supported two are kept. For example, with three
                    // actual reminders, the third sorted one is stored. When there are no actual
                    // reminders but the list is not empty, all sorted reminders are kept.
                    if (sourceEvent.Alarms.FieldValue.Count > SupportedRemindersCount)
                    {
                        ftEvent.Alarms.FieldValue = new List<FTAlarm>();
                        ftEvent.Alarms.FieldValue.AddRange(sourceEvent.GetSortedReminders().Skip(SupportedRemindersCount));
                        anyDataRecovered = true;
                    }
                }
                else if (sourceEvent.Alarms.FieldValue.Count > 0)
                {
                    ftEvent.Alarms.FieldValue = sourceEvent.GetSortedReminders();
                    anyDataRecovered = true;
                }
            } 

            // A differing end zone matters only for timed events whose start and end zones are
            // both known.
            if (!sourceEvent.IsAllDayEvent && sourceEvent.EndTimeZone.FieldHasValue && sourceEvent.StartTimeZone.FieldHasValue
                && !sourceEvent.EndTimeZone.FieldValue.Equals(sourceEvent.StartTimeZone.FieldValue))
            {
                ftEvent.EndTimeZone = sourceEvent.EndTimeZone;
                anyDataRecovered = true;
            }

            return anyDataRecovered ? ftEvent : null;
        }

        protected override bool ApplyMissingData(FTEvent missingData)
        {
            // The stored busy status is restored only when it maps to the same transparency as the
            // current one, so a change made on the server is not overwritten.
            if (missingData.EventBusyStatus.FieldHasValue && 
                SyncEventHelper.ToTransparencyType(missingData.EventBusyStatus.FieldValue) == SyncEventHelper.ToTransparencyType(EventBusyStatus.FieldValue))
            {
                EventBusyStatus = missingData.EventBusyStatus;
            }
            missingData.TryGetValueOrRemoveProperty(obj => obj.Sensitivity, this, obj => SyncEventHelper.AsInvertedSensitivity(obj, DefaultSensitivity));
            if (missingData.Categories.FieldHasValue)
            {
                Categories = missingData.Categories;
            }
            // Display names are copied onto the current required attendees, matched by email
            // without regard to case. Attendees with no match are left as they are.
            if (missingData.RequiredAttendees.FieldHasValue && missingData.RequiredAttendees.FieldValue != null
               && RequiredAttendees.FieldHasValue && RequiredAttendees.FieldValue != null)
            {
                foreach (var attendee in RequiredAttendees.FieldValue)
                {
                    var attendeeCopy = missingData.RequiredAttendees.FieldValue.FirstOrDefault(x => string.Equals(x.Email, attendee.Email, StringComparison.InvariantCultureIgnoreCase));
                    if (attendeeCopy != null)
                    {
                        attendee.DisplayName = attendeeCopy.DisplayName;
                    }
                }
            }

            // ResourceAttendees is replaced by a new list. Each stored resource is looked up by
            // email, first among optional attendees and then among required ones. A match is moved
            // out of that list into the resources and given the stored display name. Resources
            // with no match are skipped.
            if (missingData.ResourceAttendees.HasValues)
            {
                ResourceAttendees.FieldValue = new List<FTAttendee>();
                foreach (var resource in missingData.ResourceAttendees.FieldValue)
                {
                    var attendeeCopy = OptionalAttendees.FieldValue?.FirstOrDefault(x => AttendeesMatch(resource, x));
                    var sourceList = OptionalAttendees.FieldValue;

                    if (attendeeCopy == null)
                    {
                        attendeeCopy = RequiredAttendees.FieldValue?.FirstOrDefault(x => AttendeesMatch(resource, x));
                        if (attendeeCopy == null)
                        {
                            continue;
                        }
                        sourceList = RequiredAttendees.FieldValue;
                    }
                    sourceList.Remove(attendeeCopy);

                    attendeeCopy.DisplayName = resource.DisplayName;
                    ResourceAttendees.FieldValue.Add(attendeeCopy);
                }
            }

            if (missingData.Alarms.HasValues)
            {
                if (Alarms.FieldValue == null)
                {
                    Alarms.FieldValue = new List<FTAlarm>();
                }

                // Only stored alarms that are not already present are appended.
                var missingAlerts = missingData.Alarms.FieldValue.Except(Alarms.FieldValue);
                Alarms.FieldValue.AddRange(missingAlerts.Distinct());
            }

            // Applies only to timed events; the Olson end id is recomputed from the restored
            // zone's Id so the two stay consistent.
            if (!IsAllDayEvent && missingData.EndTimeZone.FieldHasValue)
            {
                EndTimeZone = missingData.EndTimeZone;
                OlsonEndTZID = TimeZoneConverter.TimeZoneInfoToOlsonTimeZone(EndTimeZone.FieldValue.Id, "", null);
            }
            // Returns true on every path.
            return true;
        }

        /// <summary>
        /// Copies into a fresh instance of this type, made by the parameterless constructor.
        /// </summary>
        protected override SyncItem CloneInternal()
        {
            return CopyTo(new DavSyncEvent());
        }

        /// <summary>
        /// Lines are joined with CRLF: first ORGANIZER when it has a value, then one ATTENDEE line
        /// per attendee. An attendee without a value gets an empty value, and such a line is later
        /// dropped by CalendarPropertyFromString. Returns null when there is nothing to store.
        /// </summary>
        internal static string GetBackupProperties(IEvent davEvent)
        {
            var entries = new List<string>();
            var organizer = davEvent.Organizer;
            if (organizer?.Value != null)
            {
                entries.Add(CalendarPropertyToString("ORGANIZER", organizer.Value.OriginalString, organizer.Parameters));
            }
            entries.AddRange(davEvent.Attendees.Select(x => CalendarPropertyToString("ATTENDEE",  x.Value?.OriginalString ?? string.Empty, x.Parameters)));
            return !entries.Any() ? null : string.Join("\r\n", entries);
        }

        /// <summary>
        /// Empty input changes nothing. Otherwise ORGANIZER is replaced when a stored line exists;
        /// it is removed even if that line fails to parse. All ATTENDEE properties are cleared and
        /// only the parsed stored ones are added back.
        /// </summary>
        public static void SetBackupProperties(IEvent davEvent, string serialized)
        {
            if (string.IsNullOrEmpty(serialized))
            {
                return;
            }
            var entries = serialized.Split(new[] { "\r\n" }, StringSplitOptions.None);
            if (entries.Length == 0)
            {
                return;
            }
            var organizer = entries.FirstOrDefault(x => x.StartsWith("ORGANIZER"));
            if (organizer != null)
            {
                var organizerProperty = CalendarPropertyFromString(organizer);
                davEvent.Properties.Remove("ORGANIZER");
                if (organizerProperty != null)
                    davEvent.Properties.Add(organizerProperty);
            }
            davEvent.Properties.Clear("ATTENDEE");
            foreach (var calendarProperty in entries.Where(x => x.StartsWith("ATTENDEE")).Select(CalendarPropertyFromString).Where(x => x != null))
            {
                davEvent.Properties.Add(calendarProperty);
            }
        }

        /// <summary>
        /// Matters only for rules whose daylight time starts in a later month than it ends, so the
        /// window spans a new year. With a start in October and an end in April, an event in
        /// February uses last year's start, and one in November uses next year's end.
        /// </summary>
        public static int GetRuleYearBasedOnEventTime(TimeZoneInfo.AdjustmentRule rule, DateTime eventTime, bool isTransitionStart)
        {
            if (rule.DaylightTransitionStart.Month > rule.DaylightTransitionEnd.Month)
            {
                if (isTransitionStart && rule.DaylightTransitionStart.Month > eventTime.Month) 
                    return eventTime.Year - 1;
                if (!isTransitionStart && rule.DaylightTransitionEnd.Month < eventTime.Month && rule.DaylightTransitionStart.Month <= eventTime.Month) 
                    return eventTime.Year + 1;
            }

            return eventTime.Year;
        }

        /// <summary>
        /// Produces NAME;P1=v1;P2=v2:value, or NAME:value when there are no parameters.
        /// </summary>
        private static string CalendarPropertyToString(string name, string value, ICalendarParameterCollection parameters)
        {
            // a parameter value holding a colon is quoted (RFC 5545 3.2), so the colon before the value is found
            var paramsString = string.Join(";", parameters.Select(x => x.Name + "=" + (x.Value?.Contains(":") == true ? "\"" + x.Value + "\"" : x.Value)));
            return name + (string.IsNullOrEmpty(paramsString) ? string.Empty : ";" + paramsString) + ":" + value;
        }

        private static CalendarProperty CalendarPropertyFromString(string serialized)
        {
            // The search begins after the last double quote, so colons inside quoted parameter
            // values are skipped. A string with no colon there, or with nothing after it, yields
            // null.
            var valStart = serialized.IndexOf(":", serialized.LastIndexOf("\"", StringComparison.Ordinal) + 1, StringComparison.Ordinal) + 1;
            if (valStart == 0 || valStart == serialized.Length)
            {
                return null;
            }
            var value = serialized.Substring(valStart, serialized.Length - valStart);

            // A string that starts with ';' has no name, so null is returned. With no ';', the
            // name is everything before the value's colon.
            var paramsStart = serialized.IndexOf(";", StringComparison.Ordinal);
            if (paramsStart == 0)
            {
                return null;
            }
            if (paramsStart < 0)
            {
                return new CalendarProperty(serialized.Substring(0, valStart - 1), value);
            }

            var property = new CalendarProperty(serialized.Substring(0, paramsStart), value);
            // Parameters are the text between the first ';' and the value's colon, split on ';'
            // and then on the first '='. The quotes added by CalendarPropertyToString are trimmed
            // off.
            property.Parameters.AddRange((serialized.Substring(paramsStart + 1, valStart - paramsStart - 2)
                .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Split(new[] { '=' }, 2)))
                .Select(x => new CalendarParameter(x[0], x[1].Trim('"'))));
            return property;
        }

		/// <summary>
		/// Free stays Free, and every other status becomes Busy, matching the two-way transparency
		/// mapping in the constructor.
		/// </summary>
		public override BusyStatus GetClientSupportedBusyStatus(BusyStatus status)
		{
			if (status == BusyStatus.Free)
				return status;

			return BusyStatus.Busy;
		}

        /// <summary>
        /// These are shared by the constructor, which builds unique ids, and by DecodeProviderId,
        /// which reads them. If the prefix changes, ids built with the old prefix no longer start
        /// with it and are read as plain ids.
        /// </summary>
        public static string ComplexIdPrefix = "X-";
        public static string ComplexIdSplitter = "|";

        /// <summary>
        /// For non-floating items, the constructor sets StartTimeZone before it computes deleted
        /// occurrences. AdjustICalUTC returns a value for every non-null input.
        /// </summary>
        private DateTime ToDeletedOccurrenceTime(IDateTime deletedOn)
        {
            return IsFloating ? AsFloating(deletedOn) : AdjustICalUTC(deletedOn, StartTimeZone.FieldValue).Value;
        }

        /// <summary>
        /// The email comparison ignores case. Two attendees whose emails are both null also count
        /// as a match.
        /// </summary>
        internal static bool AttendeesMatch(FTAttendee first, FTAttendee second)
        {
            return string.Equals(first.Email, second.Email, StringComparison.InvariantCultureIgnoreCase);
        }
	}
}
