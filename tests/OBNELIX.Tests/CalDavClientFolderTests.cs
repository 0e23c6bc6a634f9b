using System;
using System.Linq;
using System.Net;
using OBNELIX.Clients.CalDav;
using OBNELIX.Model.SyncItems;
using Xunit;

namespace OBNELIX.Tests
{
    [Collection("CalDAV server")]
    public class CalDavClientFolderTests
    {
        private readonly CalDavServerFixture server;

        public CalDavClientFolderTests(CalDavServerFixture server)
        {
            this.server = server;
        }

        private void MakeCalendar(string id, string name, string component)
        {
            var status = server.MakeCalendar(id, name, component);
            Assert.True(status == HttpStatusCode.Created || id is "home" or "tasks", $"MKCALENDAR {id}: {status}");
        }

        [Fact]
        public void LogOnDiscoversPrincipalAndOptionsAndRefusesWrongPassword()
        {
            var client = server.NewClient(FolderType.Calendar);

            Assert.True(client.IsConnected);
            Assert.Equal(CalDavServerFixture.User, client.ClientId);
            var options = client.GetServerInfo().Settings.Select(x => x.Name).ToList();
            Assert.Contains("PROPFIND", options);
            Assert.Contains("MKCALENDAR", options);
            Assert.True(client.IsFolderCreationSupported);
            // the 401 answer reaches CompleteUrl as an unreadable body, which it reports as a failed log-on
            var refused = Assert.Throws<Exception>(() => server.NewClient(FolderType.Calendar, "wrong"));
            Assert.StartsWith("Logon failed in CompleteUrl()", refused.Message);
        }

        [Fact]
        public void FolderListHoldsTheClientsKindWithNamesAndTheDefault()
        {
            var calendar = Guid.NewGuid().ToString();
            var taskList = Guid.NewGuid().ToString();
            MakeCalendar("home", "Personal", "VEVENT");
            MakeCalendar("tasks", "To do", "VTODO");
            MakeCalendar(calendar, "Calendar " + calendar, "VEVENT");
            MakeCalendar(taskList, "Tasks " + taskList, "VTODO");

            var events = server.NewClient(FolderType.Calendar).FolderCache;
            var tasks = server.NewClient(FolderType.Tasks).FolderCache;

            var found = events.Single(x => x.PrimaryId == calendar);
            Assert.Equal("Calendar " + calendar, found.DisplayName);
            Assert.Equal(FolderType.Calendar, found.FolderType);
            Assert.Equal(AccessRights.Owner, found.AccessRights);
            Assert.DoesNotContain(events, x => x.PrimaryId == taskList || x.FolderType != FolderType.Calendar);
            Assert.Equal("Tasks " + taskList, tasks.Single(x => x.PrimaryId == taskList).DisplayName);
            Assert.DoesNotContain(tasks, x => x.PrimaryId == calendar || x.FolderType != FolderType.Tasks);
            Assert.Equal(new[] { "home" }, events.Where(x => x.IsDefault).Select(x => x.PrimaryId));
            Assert.Equal(new[] { "tasks" }, tasks.Where(x => x.IsDefault).Select(x => x.PrimaryId));
            Assert.True(events[0].IsDefault && tasks[0].IsDefault);
        }

        [Fact]
        public void CalendarIsCreatedRenamedAndDeleted()
        {
            var client = server.NewClient(FolderType.Calendar);
            var name = "Created " + Guid.NewGuid();

            var created = client.CreateFolder(new FolderInfo(FolderType.Calendar, name, null, null, null, false, false, AccessRights.Owner, null));
            Assert.Equal(name, server.NewClient(FolderType.Calendar).FolderCache.Single(x => x.PrimaryId == created.PrimaryId).DisplayName);

            var renamed = client.UpdateFolder(created, new FolderInfo(FolderType.Calendar, name + " renamed", null, null, null, false, false, AccessRights.Owner, null));
            Assert.Equal(name + " renamed", renamed.DisplayName);
            Assert.Equal(name + " renamed", server.NewClient(FolderType.Calendar).FolderCache.Single(x => x.PrimaryId == created.PrimaryId).DisplayName);

            Assert.True(client.DeleteFolder(created));
            Assert.DoesNotContain(client.FetchFolders(), x => x.PrimaryId == created.PrimaryId);
            Assert.DoesNotContain(server.NewClient(FolderType.Calendar).FolderCache, x => x.PrimaryId == created.PrimaryId);
        }
    }
}
