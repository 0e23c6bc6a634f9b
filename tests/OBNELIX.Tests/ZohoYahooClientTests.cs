/*
 * Runs the Zoho and Yahoo clients directly against the local CalDAV server that LocalServiceTests
 * points them at. Each test makes a new calendar or task list, finds it among the listed folders,
 * adds one item and reads it back. The last test clears both variables to check the built-in base
 * URLs each provider returns per folder type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OBNELIX.Clients;
using OBNELIX.Clients.CalDav.Interface;
using OBNELIX.Clients.Yahoo;
using OBNELIX.Clients.Zoho;
using OBNELIX.Model.SyncItems;
using Xunit;

namespace OBNELIX.Tests
{
    [Collection("CalDAV server")]
    public class ZohoYahooClientTests : LocalServiceTests
    {
        private const string User = CalDavServerFixture.User, Password = CalDavServerFixture.Password;

        public ZohoYahooClientTests(CalDavServerFixture server) : base(server)
        {
        }

        [Fact]
        public void ZohoClientListsCalendarsAndFetchesCreatedEvent()
        {
            var calendar = server.NewCalendar("VEVENT");
            var client = new ZohoClient(User, Password, FolderType.Calendar, null, new RequestExecutionManagerSettings());
            // Single fails unless exactly one listed folder has the new calendar's id.
            var folder = client.FetchFolders().Single(f => f.PrimaryId == calendar);
            var start = new DateTime(2024, 7, 1, 9, 0, 0, DateTimeKind.Utc);
            var source = new FTEvent();
            source.Subject.FieldValue = "Zoho review";
            source.EventOccurrenceType.FieldValue = OccurrenceType.Single;
            source.StartDateTime.FieldValue = start;
            source.EndDateTime.FieldValue = start.AddHours(1);
            Assert.NotNull(client.AddItemFromProvider(source, folder, 0));

            // The calendar is new, so it should hold only the event just added.
            var fetched = (FTEvent)client.FetchItems(new List<FolderInfo> { folder }, null).Single();
            Assert.Equal("Zoho review", fetched.Subject.FieldValue);
            // The value is converted to UTC first, so the check holds whatever Kind the fetched
            // value carries.
            Assert.Equal(start, fetched.StartDateTime.FieldValue.ToUniversalTime());
            // The item is expected to carry the client's system even though it came from a generic
            // CalDAV server.
            Assert.Equal(SyncSystem.Zoho, fetched.OriginalSystem);
        }

        [Fact]
        public void YahooClientsListCalendarsAndTaskListsAndFetchCreatedTask()
        {
            var calendar = server.NewCalendar("VEVENT");
            var taskList = server.NewCalendar("VTODO");
            var events = new YahooClient(User, Password, FolderType.Calendar, null, new RequestExecutionManagerSettings());
            // Same account, with two clients split by FolderType: the event client must list the
            // calendar, and the task client the task list.
            var tasks = new YahooClient(User, Password, FolderType.Tasks, null, new RequestExecutionManagerSettings());
            Assert.Contains(events.FetchFolders(), f => f.PrimaryId == calendar);
            var folder = tasks.FetchFolders().Single(f => f.PrimaryId == taskList);
            var source = new FTTask();
            source.Subject.FieldValue = "Yahoo errand";
            Assert.NotNull(tasks.AddItemFromProvider(source, folder, 0));

            var fetched = tasks.FetchItems(new List<FolderInfo> { folder }, null).Single();
            Assert.Equal("Yahoo errand", fetched.Subject.FieldValue);
        }

        [Fact]
        public void BaseUrlProvidersNameTheServicesAddresses()
        {
            // Null removes both variables, so the providers fall back to their built-in addresses;
            // Dispose restores the previous values afterwards.
            SetUrls(null, null);
            IBaseUrlProvider zoho = new OBNELIX.Clients.Zoho.InternalBaseUrlProvider(), yahoo = new OBNELIX.Clients.Yahoo.InternalBaseUrlProvider();
            // Zoho gives two calendar addresses in this order and none for contacts, while Yahoo
            // gives one for each.
            Assert.Equal(new[] { "https://calendar.zoho.eu/", "https://calendar.zoho.com/" }, zoho.GetBaseUrlsByType(FolderType.Calendar).Select(u => u.BaseUrl));
            Assert.Equal("https://caldav.calendar.yahoo.com/dav/", yahoo.GetBaseUrlsByType(FolderType.Calendar).Single().BaseUrl);
            Assert.Empty(zoho.GetBaseUrlsByType(FolderType.Contacts));
            Assert.Equal("https://carddav.address.yahoo.com/dav/", yahoo.GetBaseUrlsByType(FolderType.Contacts).Single().BaseUrl);
            // A folder type value that neither provider handles throws
            // ArgumentOutOfRangeException.
            Assert.Throws<ArgumentOutOfRangeException>(() => zoho.GetBaseUrlsByType((FolderType)9));
            Assert.Throws<ArgumentOutOfRangeException>(() => yahoo.GetBaseUrlsByType((FolderType)9));
        }
    }
}
