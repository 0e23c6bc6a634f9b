/*
 * Caches clients so that one is built per sync system, user name, URL and folder type. GetOrAdd
 * runs the create delegate only when no client exists under that key, and stores the result.
 */
using System;
using System.Collections.Generic;
using OBNELIX.Clients;
using OBNELIX.Model.SyncItems;

namespace OBNELIX.ClientFactory
{
    // the clients already built, one per account and folder type
    public class ClientCollection
    {
        /// <summary>
        /// Url is part of the key, so the same user on two CalDAV servers gets two separate
        /// clients.
        /// </summary>
        private readonly Dictionary<(SyncSystem, string, string, FolderType), BaseClient> clients = new Dictionary<(SyncSystem, string, string, FolderType), BaseClient>();

        internal BaseClient GetOrAdd(ClientParameters parameters, Func<BaseClient> create)
        {
            var key = (parameters.Account.SyncSystem, parameters.Account.UserName, parameters.Account.Url, parameters.FolderType);
            if (!clients.TryGetValue(key, out BaseClient client))
                clients[key] = client = create();
            return client;
        }
    }
}
