/*
 * Exercises the CalDAV client's log-on and folder handling against a live server supplied by
 * CalDavServerFixture, which xUnit shares across the "CalDAV server" collection. Every client is
 * built through the fixture, so calendars one test creates remain on the server for the others;
 * names are GUIDs and checks find folders by id rather than by count. One test starts and disposes
 * its own fixture to see how log-on and folder listing fail once the server is gone.
 */
using System;
using System.Linq;
using System.Net;
using OBNELIX.Clients.CalDav;
using OBNELIX.Model.SyncItems;
using Xunit;

namespace OBNELIX.Tests
{
    /// <summary>
    /// Tests in this collection get one shared fixture instance, and xUnit runs them one after
    /// another rather than in parallel.
    /// </summary>
    [Collection("CalDAV server")]
    public class CalDavClientFolderTests
    {
        private readonly CalDavServerFixture server;

        public CalDavClientFolderTests(CalDavServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public void LogOnDiscoversPrincipalAndOptionsAndRefusesWrongPassword()
        {
            var client = server.NewClient(FolderType.Calendar);

            Assert.Equal(CalDavServerFixture.User, client.ClientId);
            Assert.Contains("MKCALENDAR", client.GetServerInfo().Settings.Select(x => x.Name));
            Assert.True(client.IsFolderCreationSupported);
            // Only the password differs from the first log-on, and any exception passes, so the
            // error type is not pinned here.
            Assert.ThrowsAny<Exception>(() => server.NewClient(FolderType.Calendar, "wrong"));
        }

        [Fact]
        public void LogOnAndFolderListReportAServerThatIsDown()
        {
            // The client logs on while this private server is still up, so the FetchFolders call
            // below runs on a logged-on client; after Dispose both a fresh log-on and the fetch
            // must fail.
            var down = new CalDavServerFixture();
            var client = down.NewClient(FolderType.Calendar);
            down.Dispose();

            // Log-on must wrap the network failure, with a WebException as the inner exception,
            // while the failed folder fetch is checked only by its message.
            Assert.IsType<WebException>(Assert.ThrowsAny<Exception>(() => down.NewClient(FolderType.Calendar)).InnerException);
            Assert.Equal("Failed to get CalDav folder list", Assert.ThrowsAny<Exception>(() => client.FetchFolders()).Message);
        }

        [Fact]
        public void FolderListHoldsTheClientsKindWithNamesAndTheDefault()
        {
            var calendar = Guid.NewGuid().ToString();
            var taskList = Guid.NewGuid().ToString();
            // The fixed ids home and tasks are the ones later expected as defaults; the GUID ids
            // let the lookups below use Single even when other tests have added folders.
            Assert.Equal(HttpStatusCode.Created, server.MakeCalendar("home", "Personal", "VEVENT"));
            Assert.Equal(HttpStatusCode.Created, server.MakeCalendar("tasks", "To do", "VTODO"));
            Assert.Equal(HttpStatusCode.Created, server.MakeCalendar(calendar, "Calendar " + calendar, "VEVENT"));
            Assert.Equal(HttpStatusCode.Created, server.MakeCalendar(taskList, "Tasks " + taskList, "VTODO"));

            var events = server.NewClient(FolderType.Calendar).FolderCache;
            var tasks = server.NewClient(FolderType.Tasks).FolderCache;

            var found = events.Single(x => x.PrimaryId == calendar);
            Assert.Equal("Calendar " + calendar, found.DisplayName);
            Assert.Equal(FolderType.Calendar, found.FolderType);
            Assert.Equal(AccessRights.Owner, found.AccessRights);
            // Each client lists only folders of its own FolderType, so a VTODO collection never
            // appears among calendars, and a VEVENT one never appears among tasks.
            Assert.DoesNotContain(events, x => x.PrimaryId == taskList || x.FolderType != FolderType.Calendar);
            Assert.Equal("Tasks " + taskList, tasks.Single(x => x.PrimaryId == taskList).DisplayName);
            Assert.DoesNotContain(tasks, x => x.PrimaryId == calendar || x.FolderType != FolderType.Tasks);
            Assert.Equal(new[] { "home" }, events.Where(x => x.IsDefault).Select(x => x.PrimaryId));
            Assert.Equal(new[] { "tasks" }, tasks.Where(x => x.IsDefault).Select(x => x.PrimaryId));
            // Besides being the only default, the default folder must come first in each cache.
            Assert.True(events[0].IsDefault && tasks[0].IsDefault);
        }

        [Fact]
        public void CalendarIsCreatedRenamedAndDeleted()
        {
            var client = server.NewClient(FolderType.Calendar);
            var name = "Created " + Guid.NewGuid();

            // The created folder's id comes from the result, and a second client confirms the
            // server stored the display name, not just this client's cache.
            var created = client.CreateFolder(new FolderInfo(FolderType.Calendar, name, null, null, null, false, false, AccessRights.Owner, null));
            Assert.Equal(name, server.NewClient(FolderType.Calendar).FolderCache.Single(x => x.PrimaryId == created.PrimaryId).DisplayName);

            var renamed = client.UpdateFolder(created, new FolderInfo(FolderType.Calendar, name + " renamed", null, null, null, false, false, AccessRights.Owner, null));
            Assert.Equal(name + " renamed", renamed.DisplayName);

            // DeleteFolder reports success as true; a refetched list must then lack the id.
            Assert.True(client.DeleteFolder(created));
            Assert.DoesNotContain(client.FetchFolders(), x => x.PrimaryId == created.PrimaryId);
        }
    }
}
