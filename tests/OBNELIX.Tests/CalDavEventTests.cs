/*
 * Runs the CalDAV event client end to end against the shared local server, then checks some
 * DavSyncEvent helpers without it. Each server test makes its own VEVENT calendar through
 * NewCalendar, seeds it either with raw iCalendar text sent by Put or with FTEvent objects passed
 * to the client, and reads it back through Fetch. Calendar wraps bare VEVENT bodies in the
 * calendar envelope, so raw text stays short. Since every test works in a fresh calendar, tests
 * sharing the one server process never see each other's items.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using DDay.iCal;
using FT.Logging;
using OBNELIX.Clients;
using OBNELIX.Clients.CalDav;
using OBNELIX.Clients.CalDav.Helpers;
using OBNELIX.Model.SyncItems;
using Optional;
using Xunit;

namespace OBNELIX.Tests
{
    /// <summary>
    /// Joins the collection that shares one CalDavServerFixture, so a single server process serves
    /// every test class in the collection rather than one per class.
    /// </summary>
    [Collection("CalDAV server")]
    public class CalDavEventTests
    {
        /// <summary>
        /// Europe/Berlin zone with a STANDARD rule at +0100 from the last Sunday of October and a
        /// DAYLIGHT rule at +0200 from the last Sunday of March. It starts with BEGIN:, so Calendar
        /// copies it in unchanged instead of wrapping it as an event.
        /// </summary>
        private const string Berlin = "BEGIN:VTIMEZONE\r\nTZID:Europe/Berlin\r\nBEGIN:STANDARD\r\nDTSTART:19701025T030000\r\n"
            + "RRULE:FREQ=YEARLY;BYMONTH=10;BYDAY=-1SU\r\nTZOFFSETFROM:+0200\r\nTZOFFSETTO:+0100\r\nEND:STANDARD\r\nBEGIN:DAYLIGHT\r\n"
            + "DTSTART:19700329T020000\r\nRRULE:FREQ=YEARLY;BYMONTH=3;BYDAY=-1SU\r\nTZOFFSETFROM:+0100\r\nTZOFFSETTO:+0200\r\nEND:DAYLIGHT\r\nEND:VTIMEZONE\r\n";

        /// <summary>
        /// Injected by xUnit from the collection fixture; it gives access to raw requests and to
        /// new clients bound to the same server.
        /// </summary>
        private readonly CalDavServerFixture server;

        public CalDavEventTests(CalDavServerFixture server)
        {
            this.server = server;
        }

        /// <summary>
        /// A part that already starts with BEGIN: is inserted as is. Any other part is taken as the
        /// body of a VEVENT and gets BEGIN, END and a fixed DTSTAMP, so bodies must not carry their
        /// own DTSTAMP. With no parts the result is an empty VCALENDAR.
        /// </summary>
        private static string Calendar(params string[] events)
        {
            return "BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:-//test//EN\r\n" + string.Concat(events.Select(x => x.StartsWith("BEGIN:") ? x
                : "BEGIN:VEVENT\r\nDTSTAMP:20240101T000000Z\r\n" + x + "END:VEVENT\r\n")) + "END:VCALENDAR\r\n";
        }

        /// <summary>
        /// Creates a calendar limited to VEVENT on the server, then lists folders through the
        /// client and picks the one whose PrimaryId is the new id; Single fails the test unless
        /// exactly one folder matches.
        /// </summary>
        private FolderInfo NewCalendar(CalDavClient client)
        {
            var id = server.NewCalendar("VEVENT");
            return client.FetchFolders().Single(x => x.PrimaryId == id);
        }

        /// <summary>
        /// Writes the text straight to the server under &lt;name&gt;.ics, bypassing the client. The
        /// test fails unless the answer is 201 Created, so each name must be new within its folder.
        /// </summary>
        private void Put(FolderInfo folder, string name, string ics)
        {
            Assert.Equal(HttpStatusCode.Created, server.Send("PUT", $"calendaruser/{folder.PrimaryId}/{name}.ics", ics));
        }

        /// <summary>
        /// Reads every item of the one folder with default options; the Cast throws if the client
        /// returns anything that is not an FTEvent.
        /// </summary>
        private static List<FTEvent> Fetch(CalDavClient client, FolderInfo folder)
        {
            return client.FetchItems(new List<FolderInfo> { folder }, new FetchOptions()).Cast<FTEvent>().ToList();
        }

        /// <summary>
        /// Builds a single, non-recurring event with a fresh random UID, a one-hour slot from 08:00
        /// to 09:00 UTC, and Berlin as both start and end zone. FindSystemTimeZoneById needs the
        /// IANA id to be known on the host.
        /// </summary>
        private static FTEvent NewEvent(FolderInfo folder, string subject)
        {
            var item = new FTEvent { Folders = new List<FolderInfo> { folder }, IcalUid = Option.Some(Guid.NewGuid().ToString()) };
            item.Subject.FieldValue = subject;
            item.Notes.FieldValue = new FTNotes("Notes of " + subject);
            item.Location.FieldValue = "Room 2";
            item.StartDateTime.FieldValue = new DateTime(2024, 7, 1, 8, 0, 0, DateTimeKind.Utc);
            item.EndDateTime.FieldValue = new DateTime(2024, 7, 1, 9, 0, 0, DateTimeKind.Utc);
            item.StartTimeZone.FieldValue = item.EndTimeZone.FieldValue = TimeZoneInfo.FindSystemTimeZoneById("Europe/Berlin");
            item.EventOccurrenceType.FieldValue = OccurrenceType.Single;
            return item;
        }

        [Fact]
        public void FetchItemsReadsTimedAllDayAndRecurringEvents()
        {
            var client = server.NewClient(FolderType.Calendar);
            var folder = NewCalendar(client);
            // A timed event in Berlin time with notes, a location, an organizer that has CN and
            // DIR parameters, one required and one optional attendee, and a display alarm 15
            // minutes before the start.
            Put(folder, "timed", Calendar(Berlin, "UID:timed\r\nDTSTART;TZID=Europe/Berlin:20240610T100000\r\nDTEND;TZID=Europe/Berlin:20240610T113000\r\n"
                + "SUMMARY:Timed\r\nDESCRIPTION:Some notes\r\nLOCATION:Room 1\r\nORGANIZER;CN=Boss;DIR=\"ldap://example.com/cn=Boss\":mailto:boss@example.com\r\n"
                + "ATTENDEE;CN=Ann;ROLE=REQ-PARTICIPANT;PARTSTAT=ACCEPTED:mailto:ann@example.com\r\nATTENDEE;CN=Bob;ROLE=OPT-PARTICIPANT:mailto:bob@example.com\r\n"
                + "BEGIN:VALARM\r\nACTION:DISPLAY\r\nDESCRIPTION:Reminder\r\nTRIGGER:-PT15M\r\nEND:VALARM\r\n"));
            // All-day event, with DATE values and an end on the next day.
            Put(folder, "allday", Calendar("UID:allday\r\nDTSTART;VALUE=DATE:20240612\r\nDTEND;VALUE=DATE:20240613\r\nSUMMARY:Holiday\r\n"));
            // Two VEVENTs sharing one UID in one resource: a weekly master of five occurrences
            // with one EXDATE, and an override whose RECURRENCE-ID names the second occurrence and
            // moves it from 09:00 to 14:00 UTC.
            Put(folder, "weekly", Calendar("UID:weekly\r\nDTSTART:20240603T090000Z\r\nDTEND:20240603T100000Z\r\nRRULE:FREQ=WEEKLY;COUNT=5\r\n"
                + "EXDATE:20240617T090000Z\r\nSUMMARY:Weekly\r\n",
                "UID:weekly\r\nRECURRENCE-ID:20240610T090000Z\r\nDTSTART:20240610T140000Z\r\nDTEND:20240610T150000Z\r\nSUMMARY:Moved\r\n"));
            // INTERVAL=0 is not a valid rule; the test expects this item to be returned anyway,
            // flagged as not well constructed, rather than dropped.
            Put(folder, "broken", Calendar("UID:broken\r\nDTSTART:20240610T100000Z\r\nRRULE:FREQ=WEEKLY;INTERVAL=0\r\nSUMMARY:Broken\r\n"));
            // Has no SUMMARY, so the asserts below find it by the ending of its ProviderId instead
            // of by subject.
            Put(folder, "nosummary", Calendar("UID:nosummary\r\nDTSTART:20240611T100000Z\r\nDTEND:20240611T110000Z\r\nLOCATION:Room 3\r\n"));

            var items = Fetch(client, folder);

            // Six items from five files, because the weekly file yields its master and its
            // override as two separate items.
            Assert.Equal(6, items.Count);
            Assert.False(items.Single(x => x.ProviderId.EndsWith("broken.ics")).IsWellConstructed);
            Assert.All(items.Where(x => !x.ProviderId.EndsWith("broken.ics")), x => Assert.True(x.IsWellConstructed));
            Assert.Equal("Room 3", items.Single(x => x.ProviderId.EndsWith("nosummary.ics")).Location.FieldValue);
            var timed = items.Single(x => x.Subject.FieldValue == "Timed");
            Assert.Equal(("Some notes", "Room 1"), (timed.Notes.FieldValue.AsPlainText, timed.Location.FieldValue));
            // In June Berlin is on daylight time at +0200, so the 10:00 start is expected as 08:00
            // UTC and the 11:30 end as 09:30 UTC; the zone itself is kept separately in
            // StartTimeZone.
            Assert.Equal(new DateTime(2024, 6, 10, 8, 0, 0, DateTimeKind.Utc), timed.StartDateTime.FieldValue);
            Assert.Equal(new DateTime(2024, 6, 10, 9, 30, 0, DateTimeKind.Utc), timed.EndDateTime.FieldValue);
            Assert.Equal("Europe/Berlin", timed.StartTimeZone.FieldValue.Id);
            Assert.False(timed.IsAllDayEvent);
            // TRIGGER:-PT15M is expected as a Duration of minus 15 minutes; the comparison relies
            // on FTAlarm comparing by value.
            Assert.Equal(new FTAlarm { Action = AlarmAction.Display, Duration = TimeSpan.FromMinutes(-15) }, Assert.Single(timed.Alarms.FieldValue));
            Assert.Equal(("boss@example.com", "Boss"), (timed.Organizer.FieldValue.Email, timed.Organizer.FieldValue.DisplayName));
            Assert.Equal("ann@example.com", Assert.Single(timed.RequiredAttendees.FieldValue).Email);
            Assert.Equal("Bob", Assert.Single(timed.OptionalAttendees.FieldValue).DisplayName);
            // Checks that BackupProperties hold what the mapped fields drop. Applied to a new
            // event that has a placeholder organizer and attendee, they replace both, and after
            // writing and reparsing, the organizer keeps CN and DIR and the attendees keep
            // PARTSTAT and ROLE, in their original order.
            var iCal = new iCalendar();
            var target = iCal.Create<Event>();
            target.Organizer = new Organizer("mailto:old@example.com");
            target.Attendees.Add(new Attendee("mailto:old@example.com"));
            DavSyncEvent.SetBackupProperties(target, timed.BackupProperties);
            // Serialises with iCalendarSerializerEx and parses again, so the asserts see what
            // would be written as text, not only the objects in memory.
            var read = iCalendar.LoadFromStream(new StringReader(new iCalendarSerializerEx(iCal).SerializeToString(iCal)))[0].Events[0];
            Assert.Equal(("mailto:boss@example.com", "Boss", "ldap://example.com/cn=Boss"),
                (read.Organizer.Value.OriginalString, read.Organizer.Parameters.Get("CN"), read.Organizer.Parameters.Get("DIR")));
            Assert.Equal(new[] { "mailto:ann@example.com", "mailto:bob@example.com" }, read.Attendees.Select(x => x.Value.OriginalString));
            Assert.Equal(("ACCEPTED", "OPT-PARTICIPANT"), (read.Attendees[0].Parameters.Get("PARTSTAT"), read.Attendees[1].Parameters.Get("ROLE")));

            var allDay = items.Single(x => x.Subject.FieldValue == "Holiday");
            Assert.True(allDay.IsAllDayEvent);
            // Only the date parts are compared, so the check does not depend on the time of day or
            // kind used for all-day values.
            Assert.Equal((new DateTime(2024, 6, 12), new DateTime(2024, 6, 13)), (allDay.StartDateTime.FieldValue.Date, allDay.EndDateTime.FieldValue.Date));

            var master = items.Single(x => x.Subject.FieldValue == "Weekly");
            var moved = items.Single(x => x.Subject.FieldValue == "Moved");
            Assert.True(master.IsRecurringMaster);
            // The RRULE comes back as text without the EXDATE, which instead becomes the single
            // entry of DeletedOccurrences.
            Assert.Equal("FREQ=WEEKLY;COUNT=5", master.Recurrence.FieldValue.Single().ToString());
            Assert.Equal(new DateTime(2024, 6, 17, 9, 0, 0, DateTimeKind.Utc), Assert.Single(master.DeletedOccurrences.FieldValue));
            Assert.True(moved.IsException);
            // The override points to its master by ProviderId, and its OriginalStartDate is the
            // RECURRENCE-ID time of 09:00 UTC, not the moved start of 14:00 UTC.
            Assert.Equal(master.ProviderId, moved.RecurringMasterProviderId.FieldValue);
            Assert.Equal(new DateTime(2024, 6, 10, 9, 0, 0, DateTimeKind.Utc), moved.OriginalStartDate.FieldValue);
            Assert.Equal(new DateTime(2024, 6, 10, 14, 0, 0, DateTimeKind.Utc), moved.StartDateTime.FieldValue);
        }

        [Fact]
        public void AddItemFromProviderStoresTheEventAndKeepsWhatCalDavCannotStore()
        {
            var client = server.NewClient(FolderType.Calendar);
            var folder = NewCalendar(client);
            var source = NewEvent(folder, "Created");
            source.Categories.FieldValue = new List<string> { "Red", "Blue" };
            // Three display alarms at 10, 30 and 60 minutes before the start; the copy stored on
            // the server is expected to hold only two of them.
            source.Alarms.FieldValue = new[] { 10, 30, 60 }.Select(x => new FTAlarm { Action = AlarmAction.Display, Duration = TimeSpan.FromMinutes(-x) }).ToList();

            var created = (FTEvent)client.AddItemFromProvider(source, folder, 7);

            var stored = Fetch(client, folder).Single();
            Assert.Equal(created.ProviderId, stored.ProviderId);
            // Both the item returned by AddItemFromProvider and the one read back from the server
            // must carry the same subject, notes, location, times, time zone and the caller's UID.
            foreach (var item in new[] { created, stored })
            {
                Assert.Equal(("Created", "Notes of Created", "Room 2"), (item.Subject.FieldValue, item.Notes.FieldValue.AsPlainText, item.Location.FieldValue));
                Assert.Equal((source.StartDateTime.FieldValue, source.EndDateTime.FieldValue), (item.StartDateTime.FieldValue, item.EndDateTime.FieldValue));
                Assert.Equal(("Europe/Berlin", source.IcalUid), (item.StartTimeZone.FieldValue.Id, item.IcalUid));
            }
            // The server copy has two alarms and no categories, yet the returned item still has
            // both categories and all three alarms, so the returned object is not simply what the
            // server stored. Alarms are sorted by Duration before comparing because their order is
            // not asserted.
            Assert.Equal(2, stored.Alarms.FieldValue.Count);
            Assert.Null(stored.Categories.FieldValue);
            Assert.Equal(new[] { "Red", "Blue" }, created.Categories.FieldValue);
            Assert.Equal(source.Alarms.FieldValue.OrderBy(x => x.Duration), created.Alarms.FieldValue.OrderBy(x => x.Duration));
        }

        [Fact]
        public void UpdateItemFromProviderWritesChangesOccurrencesAndFolderMoves()
        {
            var client = server.NewClient(FolderType.Calendar);
            var folder = NewCalendar(client);
            var other = NewCalendar(client);
            // Seeds a weekly master with SEQUENCE:0, an old LAST-MODIFIED value and two attendees,
            // the second of them optional.
            Put(folder, "weekly", Calendar("UID:weekly\r\nDTSTART:20240603T090000Z\r\nDTEND:20240603T100000Z\r\nRRULE:FREQ=WEEKLY;COUNT=5\r\n"
                + "SUMMARY:Weekly\r\nSEQUENCE:0\r\nLAST-MODIFIED:20240101T000000Z\r\nATTENDEE:mailto:ann@example.com\r\nATTENDEE;ROLE=OPT-PARTICIPANT:mailto:bob@example.com\r\n"));
            var master = Fetch(client, folder).Single();

            // Works on a clone, so master keeps the fetched state that supplies the ProviderId
            // used throughout the test.
            var changed = (FTEvent)master.Clone();
            changed.Subject.FieldValue = "Renamed";
            changed.Notes.FieldValue = new FTNotes("New notes");
            changed.RequiredAttendees.FieldValue = new List<FTAttendee> { new FTAttendee { Email = "carl@example.com" } };
            // Marking OptionalAttendees as having no value, rather than giving it an empty list,
            // leaves the stored optional attendee in place, while the required list is replaced by
            // the new one.
            changed.OptionalAttendees.SetFieldHasNoValue();
            var updated = (FTEvent)client.UpdateItemFromProvider(master.ProviderId, changed, folder, 0);
            Assert.Equal(("Renamed", "New notes"), (updated.Subject.FieldValue, updated.Notes.FieldValue.AsPlainText));
            Assert.Equal(("carl@example.com", "bob@example.com"), (Assert.Single(updated.RequiredAttendees.FieldValue).Email, Assert.Single(updated.OptionalAttendees.FieldValue).Email));
            // Reads the raw resource and undoes iCalendar line folding, which is CRLF followed by
            // a space, so property checks are not split across lines.
            var text = server.Get($"calendaruser/{folder.PrimaryId}/weekly.ics").Replace("\r\n ", "");
            // The update must raise SEQUENCE from 0 to 1 and must not keep the old LAST-MODIFIED
            // value.
            Assert.Contains("SEQUENCE:1\r\n", text);
            Assert.DoesNotContain("LAST-MODIFIED:20240101T000000Z", text);
            // Updating a ProviderId that has no resource behind it must throw
            // ItemNotFoundException rather than create one.
            Assert.Throws<ItemNotFoundException>(() => client.UpdateItemFromProvider(master.ProviderId.Replace("weekly", "missing"), changed, folder, 0));

            // An update item of type Exception, with OriginalStartDate at the 09:00 UTC
            // occurrence, is written as an override in the master's resource and moves that
            // occurrence to 11:00 to 12:00 UTC.
            var occurrence = (FTEvent)updated.Clone();
            occurrence.EventOccurrenceType.FieldValue = OccurrenceType.Exception;
            occurrence.RecurringMasterProviderId.FieldValue = master.ProviderId;
            occurrence.OriginalStartDate.FieldValue = new DateTime(2024, 6, 17, 9, 0, 0, DateTimeKind.Utc);
            occurrence.StartDateTime.FieldValue = new DateTime(2024, 6, 17, 11, 0, 0, DateTimeKind.Utc);
            occurrence.EndDateTime.FieldValue = new DateTime(2024, 6, 17, 12, 0, 0, DateTimeKind.Utc);
            occurrence.Subject.FieldValue = "One off";
            var exception = (FTEvent)client.UpdateItemFromProvider(master.ProviderId, occurrence, folder, 0);
            Assert.True(exception.IsException);
            Assert.Equal(master.ProviderId, exception.RecurringMasterProviderId.FieldValue);
            var items = Fetch(client, folder);
            // Still one resource: fetching yields the master plus the new override, and the master
            // lists the override's original start in ModifiedOccurrences.
            Assert.Equal(2, items.Count);
            Assert.Equal(occurrence.StartDateTime.FieldValue, items.Single(x => x.Subject.FieldValue == "One off").StartDateTime.FieldValue);
            Assert.Equal(occurrence.OriginalStartDate.FieldValue, Assert.Single(items.Single(x => x.IsRecurringMaster).ModifiedOccurrences.FieldValue));

            // Changing Folders in the update moves the whole resource, override included, to the
            // other calendar, leaving the first calendar empty.
            var moving = (FTEvent)items.Single(x => x.IsRecurringMaster).Clone();
            moving.Folders = new List<FolderInfo> { other };
            var moved = client.UpdateItemFromProvider(master.ProviderId, moving, folder, 0);
            Assert.Equal(other.PrimaryId, moved.Folders.Single().PrimaryId);
            Assert.Empty(Fetch(client, folder));
            Assert.Equal(2, Fetch(client, other).Count);
        }

        [Fact]
        public void DeleteItemRemovesTheEventAndAcceptsOneAlreadyGone()
        {
            var client = server.NewClient(FolderType.Calendar);
            var folder = NewCalendar(client);
            Put(folder, "gone", Calendar("UID:gone\r\nDTSTART:20240603T090000Z\r\nDTEND:20240603T100000Z\r\nSUMMARY:Gone\r\n"));
            var item = Fetch(client, folder).Single();

            Assert.True(client.DeleteItem(item.ProviderId, folder));
            Assert.Empty(Fetch(client, folder));
            // A second delete of the same, already removed item must still return true, so
            // deleting twice is not treated as an error.
            Assert.True(client.DeleteItem(item.ProviderId, folder));
        }

        [Fact]
        public void BatchRunsInsertUpdateDeleteAndSelect()
        {
            var client = server.NewClient(FolderType.Calendar);
            var folder = NewCalendar(client);
            // The inserted event reuses the UID of the existing resource A, so the insert runs
            // into a UID that is already taken.
            var uid = Guid.NewGuid().ToString();
            Put(folder, uid, Calendar($"UID:{uid}\r\nDTSTART:20240603T090000Z\r\nDTEND:20240603T100000Z\r\nSUMMARY:A\r\n"));
            Put(folder, "b", Calendar("UID:b\r\nDTSTART:20240604T090000Z\r\nDTEND:20240604T100000Z\r\nSUMMARY:B\r\n"));
            Put(folder, "c", Calendar("UID:c\r\nDTSTART:20240605T090000Z\r\nDTEND:20240605T100000Z\r\nSUMMARY:C\r\n"));
            var items = Fetch(client, folder);
            var insert = NewEvent(folder, "Inserted");
            insert.IcalUid = Option.Some(uid);
            var update = (FTEvent)items.Single(x => x.Subject.FieldValue == "B").Clone();
            update.Subject.FieldValue = "B2";
            var delete = items.Single(x => x.Subject.FieldValue == "C");
            var select = items.Single(x => x.Subject.FieldValue == "A");

            // Results are read by index below, which relies on them coming back in the order of
            // the operations: insert, update, delete, select.
            var results = client.GetBatchManager(new BatchManagerOptions(), new TraceLogger("batch")).Execute(new List<SyncItemBatchOperation>
            {
                new SyncItemBatchOperation { Operation = BatchOperation.Insert, Item = insert },
                new SyncItemBatchOperation { Operation = BatchOperation.Update, ItemId = update.ProviderId, Item = update },
                new SyncItemBatchOperation { Operation = BatchOperation.Delete, ItemId = delete.ProviderId, Item = delete },
                new SyncItemBatchOperation { Operation = BatchOperation.Select, ItemId = select.ProviderId, Item = select },
            });

            Assert.All(results, x => Assert.Null(x.Exception));
            // The insert comes back with a UID other than the taken one, and the final listing
            // still contains A, so the insert did not overwrite A.
            Assert.NotEqual(Option.Some(uid), ((FTEvent)results[0].Item).IcalUid);
            Assert.Equal("B2", results[1].Item.Subject.FieldValue);
            Assert.Equal("A", results[3].Item.Subject.FieldValue);
            // Subjects are sorted before comparing, so the order of the server listing does not
            // matter; C is gone and the inserted event is present.
            Assert.Equal(new[] { "A", "B2", "Inserted" }, Fetch(client, folder).Select(x => x.Subject.FieldValue).OrderBy(x => x));
        }

        [Fact]
        public void OccurrenceKindAndProviderIds()
        {
            // Works without the server. An event with no RECURRENCE-ID is a master, one with a
            // real RECURRENCE-ID is a modified occurrence, and one whose RECURRENCE-ID is
            // DateTime.MinValue still counts as a master.
            var master = new Event();
            var exception = new Event { RecurrenceID = new iCalDateTime(new DateTime(2024, 6, 10, 9, 0, 0, DateTimeKind.Utc)) };
            Assert.True(DavSyncEvent.IsMasterOccurrence(master));
            Assert.True(DavSyncEvent.IsModifiedOccurrence(exception));
            Assert.True(DavSyncEvent.IsMasterOccurrence(new Event { RecurrenceID = new iCalDateTime(DateTime.MinValue) }));

            // Without a time the path is returned unchanged. With a time, a tilde and the time in
            // basic iCalendar form are appended, ending in Z only when the value is UTC: 09:00 UTC
            // gives ~20240610T090000Z, and the same unspecified-kind time gives ~20240610T090000.
            Assert.Equal("c/f.ics", DavSyncEvent.ComposeProviderId("c/f.ics"));
            Assert.Equal("c/f.ics~20240610T090000Z", DavSyncEvent.ComposeProviderId("c/f.ics", exception.RecurrenceID.Value));
            Assert.Equal("c/f.ics~20240610T090000", DavSyncEvent.ComposeProviderId("c/f.ics", new DateTime(2024, 6, 10, 9, 0, 0)));
            DavSyncEvent.DecodeProviderId("X-file.ics|uid-1", out var fileName, out var providerId);
            Assert.Equal(("file.ics", "uid-1"), (fileName, providerId));
            DavSyncEvent.DecodeProviderId("uid-2", out fileName, out providerId);
            Assert.Equal(("uid-2.ics", "uid-2"), (fileName, providerId));
        }

        /// <summary>
        /// Sensitivity text is matched without regard to case: personal gives private, normal and
        /// the unknown value give public, and confidential and x-secret are kept. Free maps to
        /// TRANSPARENT and Busy to OPAQUE.
        /// </summary>
        [Theory]
        [InlineData("PRIVATE", "private", BusyStatus.Free, TransparencyType.Transparent)]
        [InlineData("personal", "private", BusyStatus.Busy, TransparencyType.Opaque)]
        [InlineData("normal", "public", BusyStatus.Busy, TransparencyType.Opaque)]
        [InlineData("confidential", "confidential", BusyStatus.Free, TransparencyType.Transparent)]
        [InlineData("x-secret", "x-secret", BusyStatus.Busy, TransparencyType.Opaque)]
        [InlineData("unheard", "public", BusyStatus.Busy, TransparencyType.Opaque)]
        public void SensitivityAndTransparencyMapping(string sensitivity, string expectedClass, BusyStatus status, TransparencyType expected)
        {
            Assert.Equal(expectedClass, sensitivity.ToFTSensitivity().ToClass(DavSyncEvent.DefaultSensitivity));
            Assert.Equal(expected, status.ToTransparencyType());
        }
    }
}
