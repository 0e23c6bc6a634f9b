using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DDay.iCal;
using OBNELIX.Clients;
using OBNELIX.Clients.CalDav;
using OBNELIX.Clients.CalDav.Helpers;
using OBNELIX.Model.SyncItems;
using Xunit;

namespace OBNELIX.Tests
{
    [Collection("CalDAV server")]
    public class CalDavTaskTests
    {
        private readonly CalDavServerFixture server;
        /// <summary>
        /// Set by NewTaskList. xUnit creates a new instance of the class for each test, so these
        /// fields do not carry over between tests.
        /// </summary>
        private CalDavClient client;
        private FolderInfo folder;
        private string path;

        public CalDavTaskTests(CalDavServerFixture server)
        {
            this.server = server;
        }

        private void NewTaskList()
        {
            var id = server.NewCalendar("VTODO");
            path = "calendaruser/" + id + "/";
            client = server.NewClient(FolderType.Tasks);
            folder = client.FetchFolders().Single(x => x.PrimaryId == id);
        }

        /// <summary>
        /// A | in lines becomes CRLF, and prodId lets a test give the calendar another producer's
        /// PRODID.
        /// </summary>
        private static string Todo(string uid, string lines, string prodId = "-//Test//EN")
        {
            return "BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:" + prodId + "\r\nBEGIN:VTODO\r\nUID:" + uid
                + "\r\nDTSTAMP:20240101T000000Z\r\n" + lines.Replace("|", "\r\n") + "\r\nEND:VTODO\r\nEND:VCALENDAR\r\n";
        }

        private void Put(string uid, string lines)
        {
            // Unlike Put in the event tests, this does not check the status of the PUT.
            server.Send("PUT", path + uid + ".ics", Todo(uid, lines));
        }

        private List<DavSyncTask> Fetch()
        {
            return client.FetchItems(new List<FolderInfo> { folder }, new FetchOptions()).Cast<DavSyncTask>().ToList();
        }

        private static DavSyncTask Parse(string lines)
        {
            var todo = iCalendar.LoadFromStream(new StringReader(Todo("p", lines)))[0].Todos[0];
            // Wraps the parsed VTODO with the file name p.ics and null for the last two arguments,
            // which is enough for the mapped properties these tests read.
            return new DavSyncTask("p.ics", todo, null, null);
        }

        [Fact]
        public void FetchItemsReadsEveryTaskField()
        {
            NewTaskList();
            // Task with a start, a timed due date, a percent-complete value and an alarm whose
            // TRIGGER is an absolute date-time.
            Put("a", "SUMMARY:Call Bob|DTSTART:20240301T090000Z|DUE:20240310T150000Z"
                + "|PERCENT-COMPLETE:40|BEGIN:VALARM|ACTION:DISPLAY|DESCRIPTION:R|TRIGGER;VALUE=DATE-TIME:20240310T140000Z|END:VALARM");
            Put("b", "SUMMARY:Done|COMPLETED:20240305T120000Z");
            Put("c", "SUMMARY:Day|DUE;VALUE=DATE:20240320");
            Put("d", "SUMMARY:Weekly|DUE:20240304T100000Z|RRULE:FREQ=WEEKLY;BYDAY=MO");

            var tasks = Fetch().ToDictionary(x => x.Subject.FieldValue);

            Assert.Equal(4, tasks.Count);
            var a = tasks["Call Bob"];
            Assert.True(a.IsWellConstructed);
            Assert.True(a.DueDate.FieldValue.HasTime);
            // A timed DUE keeps HasTime set and reads back as 15:00 UTC, and the absolute trigger
            // becomes the reminder's date.
            Assert.Equal(new DateTime(2024, 3, 10, 15, 0, 0), a.DueDate.FieldValue.Utc);
            Assert.Equal(new DateTime(2024, 3, 1, 9, 0, 0), a.StartDate.FieldValue);
            Assert.Equal(40, a.PercentComplete.FieldValue);
            Assert.Equal(new DateTime(2024, 3, 10, 14, 0, 0), a.Reminder.FieldValue.Date);
            Assert.Null(a.Recurrence.FieldValue);
            Assert.Equal(new DateTime(2024, 3, 5, 12, 0, 0), tasks["Done"].CompletedDate.FieldValue);
            var c = tasks["Day"].DueDate.FieldValue;
            // A DUE with a DATE value gives HasTime false and only the date.
            Assert.False(c.HasTime);
            Assert.Equal(new DateTime(2024, 3, 20), c.Date);
            Assert.Equal("FREQ=WEEKLY;BYDAY=MO", tasks["Weekly"].Recurrence.FieldValue.Single().ToString());
        }

        [Fact]
        public void AddItemWritesTaskAndKeepsLongSubject()
        {
            NewTaskList();
            // Thirty four-letter words make 149 characters; the returned item keeps them all, but
            // the stored copy is expected to hold only the first 20 words.
            var subject = string.Join(" ", Enumerable.Repeat("word", 30));
            var source = new FTTask();
            source.Subject.FieldValue = subject;
            source.DueDate.FieldValue = FTDateTime.FromDate(new DateTime(2024, 5, 2));
            source.Status.FieldValue = TaskStatus.Completed;
            source.TaskImportance.FieldValue = Importance.High;
            source.Reminder.FieldValue = new FTTaskAlarm { Date = new DateTime(2024, 5, 1, 8, 0, 0, DateTimeKind.Utc) };
            source.Recurrence.FieldValue = new List<FTRecurrencePattern> { new FTRecurrencePattern("FREQ=DAILY;COUNT=3") };

            var created = (DavSyncTask)client.AddItemFromProvider(source, folder, 0);

            Assert.Equal(subject, created.Subject.FieldValue);
            var stored = Fetch().Single();
            Assert.Equal(string.Join(" ", Enumerable.Repeat("word", 20)), stored.Subject.FieldValue);
            Assert.Equal(new DateTime(2024, 5, 2), stored.DueDate.FieldValue.Date);
            Assert.Equal(TaskStatus.Completed, stored.Status.FieldValue);
            Assert.Equal(Importance.High, stored.TaskImportance.FieldValue);
            Assert.Equal(new DateTime(2024, 5, 1, 8, 0, 0), stored.Reminder.FieldValue.Date);
            Assert.Equal("FREQ=DAILY;COUNT=3", stored.Recurrence.FieldValue.Single().ToString());
        }

        [Fact]
        public void UpdateItemWritesChangesOnly()
        {
            NewTaskList();
            Put("u", "SUMMARY:Old|DESCRIPTION:Old notes|PRIORITY:5");
            var changed = (FTTask)Fetch().Single().Clone();
            changed.Subject.FieldValue = "New";
            changed.Notes.FieldValue = new FTNotes("New notes");

            var updated = client.UpdateItemFromProvider(changed.ProviderId, changed, folder, 0);
            // Sending back an unchanged clone of the updated item makes the client return the very
            // same object it returned from the first update.
            var unchanged = client.UpdateItemFromProvider(changed.ProviderId, updated.Clone(), folder, 0);

            Assert.Same(updated, unchanged);
            var stored = Fetch().Single();
            Assert.Equal("New", stored.Subject.FieldValue);
            Assert.Equal("New notes", stored.Notes.FieldValue.Text);
            // The untouched PRIORITY:5 still reads back as Normal importance after the update.
            Assert.Equal(Importance.Normal, stored.TaskImportance.FieldValue);
        }

        [Fact]
        public void DeleteItemRemovesTask()
        {
            NewTaskList();
            Put("k", "SUMMARY:Keep");
            Put("g", "SUMMARY:Gone");
            var gone = Fetch().Single(x => x.Subject.FieldValue == "Gone");

            Assert.True(client.DeleteItem(gone.ProviderId, folder));
            Assert.Equal("Keep", Fetch().Single().Subject.FieldValue);
        }

        [Theory]
        [InlineData("", Importance.None)]
        [InlineData("|PRIORITY:4", Importance.High)]
        [InlineData("|PRIORITY:5", Importance.Normal)]
        [InlineData("|PRIORITY:6", Importance.Low)]
        public void PriorityGivesImportance(string priority, Importance expected)
        {
            Assert.Equal(expected, Parse("SUMMARY:x" + priority).TaskImportance.FieldValue);
        }

        [Theory]
        [InlineData("STATUS:NEEDS-ACTION", TaskStatus.NotStarted)]
        [InlineData("STATUS:IN-PROCESS", TaskStatus.Started)]
        [InlineData("STATUS:CANCELLED", TaskStatus.Deferred)]
        [InlineData("STATUS:COMPLETED", TaskStatus.Completed)]
        [InlineData("STATUS:NEEDS-ACTION|COMPLETED:20240101T000000Z", TaskStatus.Completed)]
        public void StatusComesFromStatusOrCompleted(string lines, TaskStatus expected)
        {
            Assert.Equal(expected, Parse(lines).Status.FieldValue);
        }

        [Fact]
        public void CorrectSubjectCutsAtMaxLength()
        {
            // Null stays null and a subject of exactly SubjectMaxLength is kept whole; 99 letters
            // followed by two spaces and tail come back as just the 99 letters.
            var exact = new string('a', DavSyncTask.SubjectMaxLength);
            Assert.Null(DavSyncTask.CorrectSubject(null));
            Assert.Equal(exact, DavSyncTask.CorrectSubject(exact));
            Assert.Equal(new string('a', 99), DavSyncTask.CorrectSubject(new string('a', 99) + "  tail"));
        }

        [Fact]
        public void FixDueTurnsYahooDtendIntoDue()
        {
            // Both tasks give their date as DTEND instead of DUE; only one has a PRODID naming the
            // producer that FixDue handles.
            var yahoo = Todo("y", "SUMMARY:Y|DTEND;VALUE=DATE:20240320", "-//Yahoo Inc//Yahoo Calendar//EN");
            var other = Todo("o", "SUMMARY:O|DTEND;VALUE=DATE:20240320");

            // Deserialising through iCalendarSerializerEx turns that producer's DTEND into the
            // task's Due, while FixDue returns the other producer's text unchanged.
            var calendars = (IICalendarCollection)new iCalendarSerializerEx().Deserialize(yahoo, false);

            Assert.Equal(new DateTime(2024, 3, 20), calendars[0].Todos[0].Due.Date);
            Assert.Equal(other, other.FixDue());
        }
    }
}
