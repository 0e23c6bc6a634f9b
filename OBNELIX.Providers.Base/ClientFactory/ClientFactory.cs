/*
 * Chooses the client class from the account's sync system and builds it through the
 * ClientCollection. A later call for the same account key and folder type returns the cached
 * client, and that call's knownFolders and settings are not applied.
 */
using System;
using System.Collections.Generic;
using OBNELIX.Clients;
using OBNELIX.Clients.CalDav;
using OBNELIX.Clients.Yahoo;
using OBNELIX.Clients.Zoho;
using OBNELIX.Model.SyncItems;

namespace OBNELIX.ClientFactory
{
    public static class ClientFactory
    {
        public static BaseClient CreateClient(ClientParameters parameters, IEnumerable<FolderInfo> knownFolders, ClientCollection collection, RequestExecutionManagerSettings settings)
        {
            var account = parameters.Account;
            // Passing null settings yields a default RequestExecutionManagerSettings.
            settings = settings ?? new RequestExecutionManagerSettings();
            return collection.GetOrAdd(parameters, () =>
            {
                switch (account.SyncSystem)
                {
                    case SyncSystem.CalDav:
                        return new CalDavClient(account.UserName, account.Password, account.Url, parameters.FolderType, knownFolders, settings);
                    case SyncSystem.Zoho:
                        return new ZohoClient(account.UserName, account.Password, parameters.FolderType, knownFolders, settings);
                    case SyncSystem.Yahoo:
                        return new YahooClient(account.UserName, account.Password, parameters.FolderType, knownFolders, settings);
                    default:
                        // An unsupported sync system throws inside the delegate, before GetOrAdd
                        // stores anything, so no entry is cached for it.
                        throw new ArgumentOutOfRangeException();
                }
            });
        }
    }
}
