/*
 * Sets up the CalDAV client for Yahoo by tagging it with the Yahoo sync system and wrapping the
 * credentials in a connection resources provider.
 */
using System.Collections.Generic;
using OBNELIX.Clients.CalDav;
using OBNELIX.Model.SyncItems;

namespace OBNELIX.Clients.Yahoo
{
	public class YahooClient : CalDavClient
	{
		public YahooClient(string userName, string password, FolderType itemType, IEnumerable<FolderInfo> knownFolders, RequestExecutionManagerSettings remSettings)
			: base(SyncSystem.Yahoo, new ConnectionResourcesProvider(userName, password), itemType, knownFolders, remSettings)
		{
		}
	}
}
