/*
 * Sets up a calendar sync provider over the shared client collection through its base class, then
 * logs the replica description and metastore id.
 */
using OBNELIX.ClientFactory;
using OBNELIX.Providers.Base;

using FT.Logging;

using OBNELIX.Clients.CalDav;
using OBNELIX.Model.SyncItems;

namespace OBNELIX.Providers.Yahoo
{
    public class YahooEventProvider : SyncCalendarProvider
    {
        public YahooEventProvider(ProviderDescription providerDescription, ClientCollection collection)
            : base(providerDescription, collection, true)
        {
            // Placeholder {1} comes first, so the replica description prints before the metastore
            // id; "N" formats the id as 32 hex digits without hyphens.
            Log.Debug(new AbstractLogMessageGenerator(() => string.Format("YahooEventProvider initialized for {1} ({0}).",
                providerDescription.MetastoreId.ToString("N"), providerDescription.ReplicaDescription)));
        }
    }
}
