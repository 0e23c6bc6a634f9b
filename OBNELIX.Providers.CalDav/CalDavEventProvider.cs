/*
 * Creates a calendar sync provider that passes its description and client collection, plus true,
 * to the base class, then logs the replica and metastore id at debug level.
 */
using FT.Logging;
using OBNELIX.ClientFactory;
using OBNELIX.Providers.Base;

namespace OBNELIX.Providers.CalDav
{
    public class CalDavEventProvider : SyncCalendarProvider
    {
        public CalDavEventProvider(ProviderDescription providerDescription, ClientCollection collection) : base(providerDescription, collection, true)
        {
            Log.Debug(
                new AbstractLogMessageGenerator(
                    () =>
                        $"CalDavEventProvider initialized for {providerDescription.ReplicaDescription} ({providerDescription.MetastoreId.ToString("N")})."));
        }
    }
}
