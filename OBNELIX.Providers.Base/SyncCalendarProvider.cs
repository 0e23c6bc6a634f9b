/*
 * Base for calendar providers. It creates a logger named after the concrete subclass. When
 * createClient is true, it asks the factory for a calendar client with default settings, reusing
 * one from the collection if present. Otherwise Client stays null until a subclass sets it.
 */
using FT.Logging;
using OBNELIX.ClientFactory;
using OBNELIX.Clients;
using OBNELIX.Model.SyncItems;

namespace OBNELIX.Providers.Base
{
    public abstract class SyncCalendarProvider
    {
        protected SyncCalendarProvider(ProviderDescription providerDescription, ClientCollection collection, bool createClient)
        {
            Log = new TraceLogger(GetType().Name);
            if (createClient)
                Client = ClientFactory.ClientFactory.CreateClient(providerDescription.SyncAccount.GetClientParameters(FolderType.Calendar), providerDescription.KnownFolderList, collection, null);
        }

        public BaseClient Client { get; protected set; }

        protected IAbstractLogger Log { get; }
    }
}
