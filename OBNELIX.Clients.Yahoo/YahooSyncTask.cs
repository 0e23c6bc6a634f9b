/*
 * Yahoo-named DAV sync task type that adds nothing to its base.
 */
using OBNELIX.Clients.CalDav;

namespace OBNELIX.Clients.Yahoo
{
	public class YahooSyncTask : DavSyncTask
	{
	}
}
