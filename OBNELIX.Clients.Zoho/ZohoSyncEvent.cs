/*
 * Declares a Zoho sync event that adds nothing to DavSyncEvent.
 */
using OBNELIX.Clients.CalDav;

namespace OBNELIX.Clients.Zoho
{
    public class ZohoSyncEvent : DavSyncEvent
    {
        public ZohoSyncEvent()
        {
        }
    }
}
