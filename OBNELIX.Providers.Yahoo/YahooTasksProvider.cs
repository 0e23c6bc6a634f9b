/*
 * Builds a task sync provider whose client is created here from the account's task-folder
 * parameters, the known folder list and the shared client collection, then logs whether that
 * client got an id.
 */
using FT.Logging;

using OBNELIX.ClientFactory;
using OBNELIX.Clients.CalDav;
using OBNELIX.Model.SyncItems;
using OBNELIX.Providers.Base;

namespace OBNELIX.Providers.Yahoo
{
    public class YahooTasksProvider : SyncTaskProvider
    {
        public YahooTasksProvider(ProviderDescription providerDescription, ClientCollection collection) : base(providerDescription)
        {
            // Client must be set before the log call below, which reads it.
            Client = ClientFactory.ClientFactory.CreateClient(providerDescription.SyncAccount.GetClientParameters(FolderType.Tasks), providerDescription.KnownFolderList, collection, null);
            // A null or empty ClientId inserts "NOT ", giving "YahooTasksProvider NOT initialized
            // for …".
            Log.Debug(new AbstractLogMessageGenerator(() => string.Format("YahooTasksProvider {0}initialized for {1} ({2}).",
                string.IsNullOrEmpty(((CalDavClient)Client).ClientId) ? "NOT " : "", providerDescription.ReplicaDescription,
                providerDescription.MetastoreId.ToString("N"))));
        }
    }
}
