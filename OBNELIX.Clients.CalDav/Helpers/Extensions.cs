using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Text.RegularExpressions;
using System.Xml;
using DDay.iCal;
using OBNELIX.Helper;
using OBNELIX.Model.SyncItems;
using OBNELIX.Model.SyncItems.Extensions;

namespace OBNELIX.Clients.CalDav.Helpers
{
	public static class Extensions
	{
		private const string NoSubject = "NO SUBJECT";
		private const string ReminderText = "Reminder";
		/// <summary>
		/// ^ and $ match at each line of a multi-line body, and property names match in any letter
		/// case.
		/// </summary>
		private const RegexOptions Lines = RegexOptions.Multiline | RegexOptions.IgnoreCase;
		// parameters a date-time property may carry besides its value
		private const string DateParameters = @"(?:;(?:TZID|VALUE)=[^;:\r\n]*)*";

		#region tasks

		// Writes what DavSyncTask reads; start date, categories and sensitivity stay missing data (DavSyncTask.ExtractMissingData).
		public static bool UpdateTaskPropertiesCoreData(FTTask sourceTask, bool isUpdate, Todo destinationTask)
		{
			// Snapshot of the scalar fields before the writes; it is compared at the end to detect
			// a change.
			var before = TaskState(destinationTask);
			if (sourceTask.Subject.FieldHasValue)
			{
				destinationTask.Summary = DavSyncTask.CorrectSubject(sourceTask.Subject.FieldValue).TextToVariables();
			}
			if (sourceTask.TaskImportance.FieldHasValue)
			{
				destinationTask.Priority = ToPriority(sourceTask.TaskImportance.FieldValue);
			}
			if (sourceTask.PercentComplete.FieldHasValue)
			{
				destinationTask.PercentComplete = sourceTask.PercentComplete.FieldValue;
			}
			if (sourceTask.Status.FieldHasValue)
			{
				// Deferred maps to CANCELLED and Started to IN-PROCESS; any status other than the
				// three named gives NEEDS-ACTION.
				destinationTask.Status = sourceTask.Status.FieldValue == TaskStatus.Completed ? TodoStatus.Completed
					: sourceTask.Status.FieldValue == TaskStatus.Deferred ? TodoStatus.Cancelled
					: sourceTask.Status.FieldValue == TaskStatus.Started ? TodoStatus.InProcess : TodoStatus.NeedsAction;
			}
			if (sourceTask.DueDate.FieldHasValue)
			{
				var due = sourceTask.DueDate.FieldValue;
				// A null value or DateTime.MinValue clears DUE, and a value without time gives a
				// DATE. Otherwise the Utc value is used when present, else the date plus time of
				// day, whose Kind decides between a UTC and a floating time.
				destinationTask.Due = due == null || due.Date == DateTime.MinValue ? null
					: !due.HasTime ? CalDavEventsHelper.FixICalDateTime(due.Date, true)
					: CalDavEventsHelper.FixICalDateTime(due.Utc.HasValue ? ToUtc(due.Utc.Value) : due.Date + due.TimeOfDay, false);
			}
			if (sourceTask.CompletedDate.FieldHasValue)
			{
				// When no date comes back, COMPLETED is cleared.
				var completed = Evaluator.GetDateTimeOrDefault(sourceTask.CompletedDate.FieldValue);
				destinationTask.Completed = completed.HasValue ? CalDavEventsHelper.FixICalDateTime(ToUtc(completed.Value), false) : null;
			}
			// TaskState covers neither rules nor alarms, so SetRules and UpdateReminder report
			// their own changes. A null recurrence list clears every rule.
			var changed = sourceTask.Recurrence.FieldHasValue
				&& SetRules(destinationTask, (sourceTask.Recurrence.FieldValue ?? new List<FTRecurrencePattern>()).Select(x => x.ToString()));
			changed |= UpdateReminder(destinationTask, sourceTask.Reminder);
			// A new task (isUpdate false) always counts as changed, even when no field was set.
			return !isUpdate || changed || TaskState(destinationTask) != before;
		}

		// The reminder is the first alarm, with an absolute trigger (DavSyncTask reads Trigger.DateTime).
		private static bool UpdateReminder(Todo task, SyncField<FTTaskAlarm> reminder)
		{
			if (!reminder.FieldHasValue)
			{
				return false;
			}
			// A null alarm or one at DateTime.MinValue means no reminder.
			var date = reminder.FieldValue?.Date ?? DateTime.MinValue;
			var wanted = date == DateTime.MinValue ? (DateTime?)null : CalDavEventsHelper.FixICalDateTime(ToUtc(date), false).Value;
			// The wanted time is compared with the first alarm's trigger in UTC, after the same
			// whole-second cut. An equal time leaves every alarm untouched; otherwise all alarms
			// are replaced by at most one.
			if (task.Alarms.FirstOrDefault()?.Trigger?.DateTime?.UTC == wanted)
			{
				return false;
			}
			task.Alarms.Clear();
			if (wanted.HasValue)
			{
				// The trigger text is built by hand as a UTC DATE-TIME; for example, 10:30:15 UTC
				// gives yyyyMMddT103015Z.
				var trigger = new CalendarProperty("TRIGGER", wanted.Value.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture));
				trigger.Parameters.Add(new CalendarParameter("VALUE", "DATE-TIME"));
				var alarm = new Alarm { Action = AlarmAction.Display, Description = ReminderText };
				alarm.Properties.Add(trigger);
				task.Alarms.Add(alarm);
			}
			return true;
		}

		private static string TaskState(ITodo task)
		{
			// STATUS counts only when the property exists, since the enum getter cannot show that
			// it is missing.
			return string.Join("|", task.Summary, task.Priority, task.PercentComplete, task.Properties["STATUS"] == null ? null : task.Status.ToString(),
				DateState(task.Due), DateState(task.Completed));
		}

		#endregion

		#region events

		public static string FixCalendarsCollection(this string originalCalendarsCollection, bool fixSlashesAndNewLine)
		{
			return iCalendarPreParser.FixCalendarsCollection(originalCalendarsCollection, fixSlashesAndNewLine);
		}

		public static bool EventsIsNullOrEmpty(this IICalendarCollection collection)
		{
			// Also true when the first calendar has no events, whatever later calendars hold.
			return collection == null || collection.Count == 0 || collection[0].Events.Count == 0;
		}

		// An alarm without TRIGGER is invalid (RFC 5545 3.6.6) and a DISPLAY alarm needs a DESCRIPTION.
		public static void FixEventAlarmsBeforeSynchronization(this ICalendarObjectList<IAlarm> alarms)
		{
			// ToList takes a copy first, so the list is not changed while it is being enumerated.
			foreach (var alarm in alarms.Where(x => x.Trigger == null).ToList())
			{
				alarms.Remove(alarm);
			}
			// No copy is needed here, since only descriptions change.
			foreach (var alarm in alarms.Where(x => x.Action == AlarmAction.Display && string.IsNullOrEmpty(x.Description)))
			{
				alarm.Description = ReminderText;
			}
		}

		// Subject, location, STATUS (response), PRIORITY, CLASS, TRANSP and URL, as DavSyncEvent reads them.
		public static bool UpdateSingleProps(this IEvent target, FTEvent source)
		{
			var before = SingleState(target);
			if (source.Subject.FieldHasValue)
			{
				// DavSyncEvent reads NO SUBJECT back as an empty subject
				target.Summary = (string.IsNullOrEmpty(source.Subject.FieldValue) ? NoSubject : source.Subject.FieldValue).TextToVariables();
			}
			if (source.Location.FieldHasValue)
			{
				// An empty location removes LOCATION rather than writing an empty value.
				target.Location = string.IsNullOrEmpty(source.Location.FieldValue) ? null : source.Location.FieldValue.TextToVariables();
			}
			if (source.EventResponseStatus.FieldHasValue)
			{
				// Only Accepted and Declined map to a STATUS (CONFIRMED, CANCELLED); any other
				// response removes the property.
				if (source.EventResponseStatus.FieldValue == ResponseStatus.Accepted || source.EventResponseStatus.FieldValue == ResponseStatus.Declined)
				{
					target.Status = source.EventResponseStatus.FieldValue == ResponseStatus.Accepted ? EventStatus.Confirmed : EventStatus.Cancelled;
				}
				else
				{
					target.Properties.Remove("STATUS");
				}
			}
			if (source.EventImportance.FieldHasValue)
			{
				target.Priority = ToPriority(source.EventImportance.FieldValue);
			}
			// A null sensitivity leaves CLASS as it is.
			if (source.Sensitivity.FieldHasValue && source.Sensitivity.FieldValue != null)
			{
				target.Class = source.Sensitivity.FieldValue.ToClass(DavSyncEvent.DefaultSensitivity);
			}
			if (source.EventBusyStatus.FieldHasValue)
			{
				target.Transparency = source.EventBusyStatus.FieldValue.ToTransparencyType();
			}
			if (source.URL.FieldHasValue)
			{
				// URL is removed first, so that at most one stays; an empty URL only removes it.
				target.Properties.Remove("URL");
				if (!string.IsNullOrEmpty(source.URL.FieldValue))
				{
					target.Properties.Add(new CalendarProperty("URL", source.URL.FieldValue));
				}
			}
			return SingleState(target) != before;
		}

		// DTSTART/DTEND: DATE values for an all-day event, floating times, UTC times, or local times with the start's TZID
		// (a different end zone stays missing data, DavSyncEvent.ExtractMissingData).
		public static bool UpdateDateTimes(this IEvent target, iCalendar iCal, FTEvent source, bool shouldBeFloating)
		{
			// Without a start nothing is written, not even the end.
			if (!source.StartDateTime.FieldHasValue)
			{
				return false;
			}
			var before = DateState(target.Start) + DateState(target.End);
			var zone = source.StartTimeZone.FieldValue;
			// All-day, floating and zone-less events get no TZID; otherwise TimeZoneConverter
			// turns the zone id into an Olson id.
			var tzId = source.IsAllDayEvent || shouldBeFloating || zone == null ? null : TimeZoneConverter.TimeZoneInfoToOlsonTimeZone(zone.Id, "", zone.Id);
			// A UTC zone gives no TZID, so its times are written as UTC values with Z.
			if (tzId == "UTC" || tzId == "Etc/UTC" || zone?.Id == TimeZoneInfo.Utc.Id)
			{
				tzId = null;
			}
			// All-day wins over floating: such an event gets DATE values, not floating times.
			var floating = shouldBeFloating && !source.IsAllDayEvent;
			target.Start = MakeDateTime(source.StartDateTime.FieldValue, source.IsAllDayEvent, floating, tzId, zone);
			if (source.EndDateTime.FieldHasValue)
			{
				var end = MakeDateTime(source.EndDateTime.FieldValue, source.IsAllDayEvent, floating, tzId, zone);
				// An all-day end on or before the start becomes the day after the start; a one-day
				// event on day D ending on D gets end D+1.
				if (source.IsAllDayEvent && end.Value <= target.Start.Value)
				{
					end = CalDavEventsHelper.FixICalDateTime(target.Start.Value.AddDays(1), true);
				}
				target.End = end;
			}
			// A VTIMEZONE is added only when the calendar holds none with this TZID, so each id
			// appears once.
			if (tzId != null && !iCal.TimeZones.Any(x => x.TZID == tzId))
			{
				iCal.AddTimeZone(new iCalTimeZone { TZID = tzId });
			}
			return DateState(target.Start) + DateState(target.End) != before;
		}

		// Organizer and attendees: required, optional, and resources (as optional attendees of CUTYPE=RESOURCE; which are
		// resources stays missing data); a group the source leaves without a value stays as it is. Parameters the server
		// gave an attendee (PARTSTAT, RSVP...) are kept, the ones of the source's backup properties (DavSyncEvent.GetBackupProperties) added.
		public static bool UpdateAttendees(this IEvent target, FTEvent source)
		{
			var before = AttendeesState(target);
			var backup = (source.BackupProperties ?? string.Empty).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
			if (source.Organizer.FieldHasValue)
			{
				var organizer = source.Organizer.FieldValue;
				// A missing email removes the organizer. The same address, compared without
				// mailto: and ignoring case, keeps the existing organizer with its parameters.
				if (string.IsNullOrEmpty(organizer?.Email))
				{
					target.Organizer = null;
				}
				else if (!SameAddress(target.Organizer?.Value, organizer.Email))
				{
					var result = new Organizer(MailTo(organizer.Email));
					SetParameters(result, result.Value, backup, "ORGANIZER", new Dictionary<string, string> { { "CN", organizer.DisplayName } });
					target.Organizer = result;
				}
			}
			if (source.RequiredAttendees.FieldHasValue || source.OptionalAttendees.FieldHasValue || source.ResourceAttendees.FieldHasValue)
			{
				var current = target.Attendees.ToList();
				// Attendees of groups the source gives no value for are kept as they are; those of
				// the other groups are rebuilt from the source.
				var attendees = current.Where(x => !GroupOf(source, x).FieldHasValue).ToList();
				// The order is required, then optional, then resources. Attendees without an email
				// are skipped, and an address already in the list is not added again, so the first
				// group that lists it wins.
				var wanted = (source.RequiredAttendees.FieldValue ?? new List<FTAttendee>()).Select(x => new { Attendee = x, Role = AttendeeRoles.Required, Type = (string)null })
					.Concat((source.OptionalAttendees.FieldValue ?? new List<FTAttendee>()).Select(x => new { Attendee = x, Role = AttendeeRoles.Optional, Type = (string)null }))
					.Concat((source.ResourceAttendees.FieldValue ?? new List<FTAttendee>()).Select(x => new { Attendee = x, Role = AttendeeRoles.Optional, Type = "RESOURCE" }));
				foreach (var item in wanted.Where(x => !string.IsNullOrEmpty(x.Attendee.Email)))
				{
					if (attendees.Any(x => SameAddress(x.Value, item.Attendee.Email)))
					{
						continue;
					}
					var result = new Attendee(MailTo(item.Attendee.Email));
					var values = new Dictionary<string, string> { { "ROLE", item.Role }, { "CN", item.Attendee.DisplayName } };
					if (item.Type != null)
					{
						values["CUTYPE"] = item.Type;
					}
					// Parameters the server set on the same address, such as PARTSTAT, are copied
					// unless the source gives ROLE, CN or CUTYPE itself; names are compared in
					// upper case.
					var old = current.FirstOrDefault(x => SameAddress(x.Value, item.Attendee.Email));
					foreach (var parameter in old?.Parameters.Where(x => !values.ContainsKey(x.Name.ToUpperInvariant())) ?? Enumerable.Empty<ICalendarParameter>())
					{
						values[parameter.Name.ToUpperInvariant()] = parameter.Value;
					}
					SetParameters(result, result.Value, backup, "ATTENDEE", values);
					attendees.Add(result);
				}
				// Kept attendees stay first and new ones follow.
				target.Attendees.Clear();
				target.Attendees.AddRange(attendees);
			}
			return AttendeesState(target) != before;
		}

		// EXDATE values in the form DTSTART has (DavSyncEvent reads them back through the start's zone).
		public static bool UpdateDeletedOccurrences(this IEvent target, FTEvent source)
		{
			// An exception occurrence takes no EXDATE values. Without DTSTART the form of the
			// values is unknown.
			if (source.IsException || !source.DeletedOccurrences.FieldHasValue || target.Start == null)
			{
				return false;
			}
			var before = ExceptionDatesState(target);
			var start = target.Start;
			// A start with a time but neither TZID nor Z is floating, and its EXDATE values are
			// written floating too.
			var floating = start.HasTime && string.IsNullOrEmpty(start.TZID) && !start.IsUniversalTime;
			// With a TZID the zone comes from its Olson id; otherwise the source's start zone is
			// used. MakeDateTime uses the zone only together with a TZID, so a UTC or floating
			// start ignores it.
			var zone = string.IsNullOrEmpty(start.TZID) ? source.StartTimeZone.FieldValue : TimeZoneConverter.OlsonTimeZoneToTimeZoneInfo(start.TZID, out _);
			var exceptionDates = target.ExceptionDates;
			exceptionDates.Clear();
			// Duplicate dates are dropped, and each deleted occurrence becomes its own period
			// list.
			foreach (var deleted in (source.DeletedOccurrences.FieldValue ?? new List<DateTime>()).Distinct())
			{
				exceptionDates.Add(new PeriodList { new Period(MakeDateTime(deleted, !start.HasTime, floating, start.TZID, zone)) });
			}
			return ExceptionDatesState(target) != before;
		}

		public static bool UpdateRecurrence(this IEvent target, FTEvent source)
		{
			if (source.IsException || !source.Recurrence.FieldHasValue)
			{
				return false;
			}
			// A null, UTC or TZID start leaves rules as written. A floating start drops the Z of
			// UNTIL (T235959Z becomes T235959), and a DATE start cuts the time off, leaving
			// yyyyMMdd.
			var start = target.Start;
			return SetRules(target, (source.Recurrence.FieldValue ?? new List<FTRecurrencePattern>()).Select(x => x.ToString())
				// RFC 5545 3.3.10: UNTIL has the value type of DTSTART (a DATE, or a local time for a floating start)
				.Select(x => start == null || start.IsUniversalTime || !string.IsNullOrEmpty(start.TZID) ? x
					: start.HasTime ? Regex.Replace(x, @"(UNTIL=\d{8}T\d{6})Z", "$1")
					: Regex.Replace(x, @"(UNTIL=\d{8})T\d{6}Z?", "$1")));
		}

		// DavSyncEvent does not read categories back (they stay missing data); they are written for other CalDAV clients,
		// one CATEGORIES property each.
		public static bool UpdateCategories(this IEvent target, FTEvent source)
		{
			if (!source.Categories.FieldHasValue)
			{
				return false;
			}
			// Empty names are dropped before comparing, so an empty category is never written.
			var categories = (source.Categories.FieldValue ?? new List<string>()).Where(x => !string.IsNullOrEmpty(x)).Select(x => x.TextToVariables()).ToList();
			// A CATEGORIES property may hold a list or a single value; both are read into one
			// sequence in order, so a reordering counts as a change.
			var current = target.Properties.Where(x => x.Name == "CATEGORIES")
				.SelectMany(x => x.Value as IEnumerable<string> ?? new[] { x.Value?.ToString() }).ToList();
			if (current.SequenceEqual(categories))
			{
				return false;
			}
			target.Properties.Remove("CATEGORIES");
			categories.ForEach(x => target.Properties.Add(new CalendarProperty("CATEGORIES", x)));
			return true;
		}

		// At most SupportedRemindersCount alarms, relative to the start; the rest stays missing data
		// (DavSyncEvent.ExtractMissingData). Alarms with an absolute trigger, which no source gives, are kept on an existing event.
		public static bool UpdateAlarms(this IEvent target, FTEvent source, iCalendar iCal, bool isNew)
		{
			if (!source.Alarms.FieldHasValue)
			{
				return false;
			}
			var before = AlarmsState(target);
			var actual = source.GetActualReminders();
			// Without any display or audio alarm, no reminder is written. Otherwise the first
			// SupportedRemindersCount of all the source's alarms are taken, nearest to the start
			// first, whatever their action.
			var reminders = source.Alarms.FieldValue != null && actual != null && actual.Any()
				? source.GetSortedReminders().Take(DavSyncEvent.SupportedRemindersCount).ToList()
				: new List<FTAlarm>();
			var alarms = target.Alarms;
			// A new event loses every alarm; an existing one loses only relative or trigger-less
			// alarms.
			foreach (var alarm in alarms.Where(x => isNew || x.Trigger == null || x.Trigger.IsRelative).ToList())
			{
				alarms.Remove(alarm);
			}
			foreach (var reminder in reminders)
			{
				// The reminder's Duration becomes a trigger relative to the start.
				var alarm = new Alarm { Action = reminder.Action, Trigger = new Trigger(reminder.Duration) };
				if (reminder.Action == AlarmAction.Display)
				{
					alarm.Description = ReminderText;
				}
				alarms.Add(alarm);
			}
			return AlarmsState(target) != before;
		}

		#endregion

		#region text

		// A display name goes into XML element text: characters XML 1.0 cannot hold are dropped, markup characters escaped.
		public static string RepairCalendarName(this string name)
		{
			// Surrogate halves fail IsXmlChar alone and are kept explicitly, so characters outside
			// the BMP survive; then <, >, &, and quotes are escaped.
			return SecurityElement.Escape(new string((name ?? string.Empty).Where(x => XmlConvert.IsXmlChar(x) || char.IsSurrogate(x)).ToArray()));
		}

		// "DTSTART;TZID=UTC:20240101T100000" is the UTC time "DTSTART:20240101T100000Z"
		public static string ReplaceUTCStart(this string body)
		{
			return ReplaceUtc(body, "DTSTART");
		}

		public static string ReplaceUTCEnd(this string body)
		{
			return ReplaceUtc(body, "DTEND");
		}

		// DTSTAMP is a UTC time (RFC 5545 3.8.7.2)
		public static string FixDTStamp(this string body)
		{
			// VALUE=DATE-TIME is dropped and a missing Z added, so T120000 becomes T120000Z. A
			// line with TZID does not match and stays as it is.
			return Regex.Replace(body, @"^DTSTAMP(?:;VALUE=DATE-TIME)?:(\d{8}T\d{6})Z?(?=\r?$)", "DTSTAMP:$1Z", Lines);
		}

		// STATUS values are upper case, NEEDS-ACTION and IN-PROCESS hyphenated
		public static string FixStatus(this string body)
		{
			// For example, "STATUS: NeedsAction " becomes STATUS:NEEDS-ACTION. Only lines starting
			// with STATUS match, so PARTSTAT parameters are left alone.
			return Regex.Replace(body, @"^STATUS:([^\r\n]*)", x => "STATUS:" + x.Groups[1].Value.Trim().ToUpperInvariant()
				.Replace("NEEDSACTION", "NEEDS-ACTION").Replace("INPROCESS", "IN-PROCESS"), Lines);
		}

		// EXDATE of an all-day event as DATE values
		public static string FixExDateStamp(this string body)
		{
			// Any EXDATE line, whatever its TZID or VALUE, loses the times of all its values;
			// nothing here checks that the event is all-day.
			return Regex.Replace(body, "^EXDATE" + DateParameters + @":([\dTZ,]+)(?=\r?$)",
				x => "EXDATE;VALUE=DATE:" + Regex.Replace(x.Groups[1].Value, @"(\d{8})T\d{6}Z?", "$1"), Lines);
		}

		// RECURRENCE-ID of an all-day event as a DATE value
		public static string FixRecurrenceId(this string body)
		{
			// A TZID or VALUE parameter is replaced by VALUE=DATE and any time is cut off.
			return Regex.Replace(body, "^RECURRENCE-ID" + DateParameters + @":(\d{8})(?:T\d{6}Z?)?(?=\r?$)", "RECURRENCE-ID;VALUE=DATE:$1", Lines);
		}

		private static string ReplaceUtc(string body, string name)
		{
			// Quoted or unquoted UTC, GMT, Etc/UTC and Etc/GMT ids match. Any other parameter
			// before the colon prevents the match.
			return Regex.Replace(body, "^" + name + @";TZID=""?(?:Etc/)?(?:UTC|GMT)""?:(\d{8}T\d{6})Z?(?=\r?$)", name + ":$1Z", Lines);
		}

		#endregion

		#region helpers

		private static int ToPriority(Importance importance)
		{
			// Uses RFC 5545 priorities: 1 highest, 5 medium, 9 lowest; any other importance gives
			// 0, which means undefined.
			return importance == Importance.High ? 1 : importance == Importance.Normal ? 5 : importance == Importance.Low ? 9 : 0;
		}

		private static DateTime ToUtc(DateTime value)
		{
			// An Unspecified value is taken as UTC already and is not shifted.
			return value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : DateTime.SpecifyKind(value, DateTimeKind.Utc);
		}

		// A value of the model (UTC; the wall clock for a floating or all-day event) as a DATE, a floating time, a UTC time or a local time of tzId.
		private static iCalDateTime MakeDateTime(DateTime value, bool allDay, bool floating, string tzId, TimeZoneInfo zone)
		{
			if (allDay)
			{
				// Only the date part is kept; the time is dropped.
				return CalDavEventsHelper.FixICalDateTime(value, true);
			}
			if (floating)
			{
				// The clock reading is kept as it is, whatever its Kind.
				return CalDavEventsHelper.FixICalDateTime(DateTime.SpecifyKind(value, DateTimeKind.Unspecified), false);
			}
			// Without a TZID or a zone, the value is written as UTC.
			if (string.IsNullOrEmpty(tzId) || zone == null)
			{
				return CalDavEventsHelper.FixICalDateTime(ToUtc(value), false);
			}
			// The UTC value becomes the zone's wall clock, then gets the TZID; for example, 10:00
			// UTC in a zone at UTC+2 gives 12:00 with that TZID.
			var local = CalDavEventsHelper.FixICalDateTime(TimeZoneInfo.ConvertTimeFromUtc(ToUtc(value), zone), false);
			local.TZID = tzId;
			return local;
		}

		private static bool SetRules(IRecurrable target, IEnumerable<string> rules)
		{
			// The text forms are compared before and after, so identical rules report no change
			// even though the list is cleared and refilled.
			var before = string.Join("\n", target.RecurrenceRules.Select(x => x.ToString()));
			var list = target.RecurrenceRules;
			list.Clear();
			list.AddRange(rules.Select(x => (IRecurrencePattern)new RecurrencePattern(x)));
			return string.Join("\n", target.RecurrenceRules.Select(x => x.ToString())) != before;
		}

		private static string MailTo(string email)
		{
			return email.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase) ? email : "mailto:" + email;
		}

		private static bool SameAddress(Uri address, string email)
		{
			// Both sides are reduced to the bare address and compared ignoring case. A null event
			// address never equals a given email.
			return string.Equals(MeetingExtractor.ToEmail(address), MeetingExtractor.ToEmail(new Uri(MailTo(email), UriKind.RelativeOrAbsolute)), StringComparison.OrdinalIgnoreCase);
		}

		// The given parameters (null values left out), then the ones of the source's backup line for the same address.
		private static void SetParameters(IEncodableDataType target, Uri address, string[] backup, string name, Dictionary<string, string> values)
		{
			var suffix = ":" + address.OriginalString;
			// The backup line must start with the name and a semicolon and end with the address
			// exactly as written, ignoring case.
			var line = backup.FirstOrDefault(x => x.StartsWith(name + ";", StringComparison.OrdinalIgnoreCase) && x.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
			foreach (var parameter in line?.Substring(name.Length + 1, line.Length - suffix.Length - name.Length - 1).Split(';').Select(x => x.Split(new[] { '=' }, 2))
				?? Enumerable.Empty<string[]>())
			{
				if (parameter.Length == 2 && !values.ContainsKey(parameter[0].ToUpperInvariant()))
				{
					values[parameter[0].ToUpperInvariant()] = parameter[1].Trim('"');
				}
			}
			var parameters = target.Parameters;
			// A null value, such as a missing CN, adds no parameter.
			foreach (var value in values.Where(x => x.Value != null))
			{
				parameters.Add(new CalendarParameter(value.Key, value.Value));
			}
		}

		// the group of the source an attendee of the event belongs to, as UpdateAttendees writes them
		private static SyncListField<FTAttendee> GroupOf(FTEvent source, IAttendee attendee)
		{
			var role = attendee.Parameters.Get("ROLE");
			// CUTYPE=RESOURCE is checked first; a missing ROLE counts as required.
			return string.Equals(attendee.Parameters.Get("CUTYPE"), "RESOURCE", StringComparison.OrdinalIgnoreCase) ? source.ResourceAttendees
				: role == null || AttendeeRoles.IsRequired(role) ? source.RequiredAttendees : source.OptionalAttendees;
		}

		private static string DateState(IDateTime value)
		{
			// "-" for a missing value keeps "no end" apart from every real value.
			return value == null ? "-" : string.Join(",", value.TZID, value.Value.Ticks, value.HasTime, value.IsUniversalTime) + ";";
		}

		private static string SingleState(IEvent target)
		{
			return string.Join("|", target.Summary, target.Location, target.Properties["STATUS"] == null ? null : target.Status.ToString(), target.Priority,
				target.Class, target.Transparency, target.Properties["URL"]?.Value);
		}

		private static string ParametersState(ICalendarParameterCollection parameters)
		{
			// Sorted, so the order of parameters does not count as a change.
			return string.Join(";", parameters.Select(x => x.Name.ToUpperInvariant() + "=" + x.Value).OrderBy(x => x, StringComparer.Ordinal));
		}

		private static string AttendeesState(IEvent target)
		{
			var organizer = target.Organizer;
			// Attendees are sorted too, so their order alone is no change.
			return (organizer?.Value == null ? "-" : organizer.Value.OriginalString + ";" + ParametersState(organizer.Parameters)) + "|"
				+ string.Join("|", target.Attendees.Select(x => x.Value?.OriginalString + ";" + ParametersState(x.Parameters)).OrderBy(x => x, StringComparer.Ordinal));
		}

		private static string ExceptionDatesState(IEvent target)
		{
			return string.Join("|", target.ExceptionDates.SelectMany(x => x).Select(x => DateState(x.StartTime)).OrderBy(x => x, StringComparer.Ordinal));
		}

		private static string AlarmsState(IEvent target)
		{
			return string.Join("|", target.Alarms.Select(x => x.Action + ";" + x.Description + ";"
				+ (x.Trigger == null ? null : x.Trigger.IsRelative ? x.Trigger.Duration?.ToString() : DateState(x.Trigger.DateTime))).OrderBy(x => x, StringComparer.Ordinal));
		}

		#endregion
	}
}
