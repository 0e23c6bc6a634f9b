/*
 * Checks that each provider builds the expected client for its account kind against the shared
 * local CalDAV server, and that a ClientCollection hands back one client per account and kind.
 * LocalServiceTests rewrites process-wide environment variables in its constructor and puts them
 * back in Dispose. xUnit builds and disposes a new test-class instance around every test, so each
 * test starts with both variables aimed at the fixture's URL.
 */
using System;
using OBNELIX.ClientFactory;
using OBNELIX.Clients;
using OBNELIX.Clients.CalDav;
using OBNELIX.Clients.Yahoo;
using OBNELIX.Clients.Zoho;
using OBNELIX.Model.SyncItems;
using OBNELIX.Providers.Base;
using OBNELIX.Providers.CalDav;
using OBNELIX.Providers.Yahoo;
using OBNELIX.Providers.Zoho;
using Xunit;

namespace OBNELIX.Tests
{
    // Points the Zoho and Yahoo clients at the local server while a test runs.
    public abstract class LocalServiceTests : IDisposable
    {
        protected readonly CalDavServerFixture server;
        /// <summary>
        /// Field initializers run before the constructor body, so these keep the values from before
        /// SetUrls overwrote them; an unset variable reads as null and is removed again when
        /// Dispose restores it.
        /// </summary>
        private readonly string zohoUrl = Environment.GetEnvironmentVariable("OBNELIX_ZOHO_URL");
        private readonly string yahooUrl = Environment.GetEnvironmentVariable("OBNELIX_YAHOO_URL");

        protected LocalServiceTests(CalDavServerFixture server)
        {
            this.server = server;
            SetUrls(server.Url, server.Url);
        }

        protected static void SetUrls(string zoho, string yahoo)
        {
            Environment.SetEnvironmentVariable("OBNELIX_ZOHO_URL", zoho);
            Environment.SetEnvironmentVariable("OBNELIX_YAHOO_URL", yahoo);
        }

        public void Dispose() => SetUrls(zohoUrl, yahooUrl);
    }

    /// <summary>
    /// Tests in one xUnit collection do not run in parallel, which keeps another test from changing
    /// the shared environment variables mid-run.
    /// </summary>
    [Collection("CalDAV server")]
    public class ProviderTests : LocalServiceTests
    {
        public ProviderTests(CalDavServerFixture server) : base(server)
        {
        }

        /// <summary>
        /// Each call gets a new MetastoreId but the same fixture user, password and URL, so two
        /// calls describe the same account.
        /// </summary>
        private ProviderDescription Describe(SyncSystem system) => new ProviderDescription
        {
            MetastoreId = Guid.NewGuid(),
            ReplicaDescription = system + " account",
            SyncAccount = new SyncAccount { SyncSystem = system, UserName = CalDavServerFixture.User, Password = CalDavServerFixture.Password, Url = server.Url },
        };

        /// <summary>
        /// Any name not listed, "ZohoEvent" included, falls to the Zoho event provider.
        /// </summary>
        private static BaseClient ClientOf(string provider, ProviderDescription description, ClientCollection collection) => provider switch
        {
            "CalDavEvent" => new CalDavEventProvider(description, collection).Client,
            "CalDavTasks" => new CalDavTasksProvider(description, collection).Client,
            "YahooEvent" => new YahooEventProvider(description, collection).Client,
            "YahooTasks" => new YahooTasksProvider(description, collection).Client,
            _ => new ZohoEventProvider(description, collection).Client,
        };

        [Theory]
        [InlineData("CalDavEvent", SyncSystem.CalDav, typeof(CalDavClient), "VEVENT")]
        [InlineData("CalDavTasks", SyncSystem.CalDav, typeof(CalDavClient), "VTODO")]
        [InlineData("YahooEvent", SyncSystem.Yahoo, typeof(YahooClient), "VEVENT")]
        [InlineData("YahooTasks", SyncSystem.Yahoo, typeof(YahooClient), "VTODO")]
        [InlineData("ZohoEvent", SyncSystem.Zoho, typeof(ZohoClient), "VEVENT")]
        public void ProviderGetsLoggedOnClientOfItsAccount(string provider, SyncSystem system, Type clientType, string component)
        {
            var own = server.NewCalendar(component);
            var client = ClientOf(provider, Describe(system), new ClientCollection());
            Assert.IsType(clientType, client);
            // The cast expects every client type in the data to be a CalDavClient, and its
            // ClientId to be the account's user name.
            Assert.Equal(CalDavServerFixture.User, ((CalDavClient)client).ClientId);
            // The calendar exists before the provider is built, so finding it in FolderCache means
            // the client had logged on and listed folders by the time the provider returned.
            Assert.Contains(client.FolderCache, f => f.PrimaryId == own);
        }

        [Fact]
        public void CollectionReusesClientOfSameAccountAndKind()
        {
            var collection = new ClientCollection();
            var description = Describe(SyncSystem.Yahoo);
            var events = ClientOf("YahooEvent", description, collection);
            // Reuse is expected even though this description carries a different MetastoreId.
            Assert.Same(events, ClientOf("YahooEvent", Describe(SyncSystem.Yahoo), collection));
            var tasks = ClientOf("YahooTasks", description, collection);
            Assert.NotSame(events, tasks);
            // Same user and server but a CalDAV account, so a separate client is expected.
            Assert.NotSame(events, ClientOf("CalDavEvent", Describe(SyncSystem.CalDav), collection));
        }
    }
}
