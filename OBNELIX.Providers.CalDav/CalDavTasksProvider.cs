/*
 * Creates a task sync provider whose constructor builds its own client from the account's
 * task-folder parameters, known folders and client collection, then logs whether that client got a
 * client id.
 */
using FT.Logging;
using OBNELIX.ClientFactory;
using OBNELIX.Clients.CalDav;
using OBNELIX.Model.SyncItems;
using OBNELIX.Providers.Base;

namespace OBNELIX.Providers.CalDav
{
    public class CalDavTasksProvider : SyncTaskProvider
    {
        public CalDavTasksProvider(ProviderDescription providerDescription, ClientCollection collection) : base(providerDescription)
        {
            Client = OBNELIX.ClientFactory.ClientFactory.CreateClient(providerDescription.SyncAccount.GetClientParameters(FolderType.Tasks), providerDescription.KnownFolderList, collection, null);
            // "NOT " is inserted when the client id is null or empty; the CalDavClient cast throws
            // if the factory returned another type.
            Log.Debug(
                new AbstractLogMessageGenerator(
                    () =>
                        $"CalDavTasksProvider {((string.IsNullOrEmpty(((CalDavClient)Client).ClientId))?"NOT ":string.Empty)}initialized for {providerDescription.ReplicaDescription} ({providerDescription.MetastoreId.ToString("N")})."));
        }
    }
}
