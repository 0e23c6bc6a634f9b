/*
 * Holds an account's sync system, credentials and server address. GetClientParameters returns new
 * parameters that point to this same object, so later changes to the account show through them.
 */
using OBNELIX.ClientFactory;
using OBNELIX.Model.SyncItems;

namespace OBNELIX.Providers.Base
{
    public class SyncAccount
    {
        public SyncSystem SyncSystem { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        // the CalDAV server address, used by SyncSystem.CalDav only
        public string Url { get; set; }

        public ClientParameters GetClientParameters(FolderType folderType)
        {
            return new ClientParameters(this, folderType);
        }
    }
}
