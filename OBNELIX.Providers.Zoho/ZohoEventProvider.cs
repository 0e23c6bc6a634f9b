/*
 * Adds nothing to its calendar sync base except a constructor that passes the description, the
 * client collection and a fixed true flag through, then logs at debug level.
 */
using System;

using OBNELIX.Providers.Base;

using FT.Logging;

using OBNELIX.ClientFactory;

namespace OBNELIX.Providers.Zoho
{
    public class ZohoEventProvider : SyncCalendarProvider
    {
        public ZohoEventProvider(ProviderDescription providerDescription, ClientCollection collection)
            : base(providerDescription, collection, true)
        {
            // The format indices are swapped: the replica description comes first, and the
            // metastore id, formatted with "N", follows in parentheses.
            this.Log.Debug(new AbstractLogMessageGenerator(() =>
                String.Format("ZohoEventProvider initialized for {1} ({0}).", providerDescription.MetastoreId.ToString("N"), providerDescription.ReplicaDescription)));
        }
    }
}
