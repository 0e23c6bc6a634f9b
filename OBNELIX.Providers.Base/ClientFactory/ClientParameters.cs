/*
 * Pairs an account with a folder type. ClientCollection reads the account's sync system, user name
 * and URL from it to build its key.
 */
using OBNELIX.Model.SyncItems;
using OBNELIX.Providers.Base;

namespace OBNELIX.ClientFactory
{
    public class ClientParameters
    {
        public ClientParameters(SyncAccount account, FolderType folderType)
        {
            Account = account;
            FolderType = folderType;
        }

        public SyncAccount Account { get; }
        public FolderType FolderType { get; }
    }
}
