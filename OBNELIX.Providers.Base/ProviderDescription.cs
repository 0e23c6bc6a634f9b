/*
 * Gathers the inputs for a provider: the account, plus the known folders, which start as an empty
 * list and are passed on to any client it builds.
 */
using System;
using System.Collections.Generic;
using OBNELIX.Model.SyncItems;

namespace OBNELIX.Providers.Base
{
    public class ProviderDescription
    {
        public Guid MetastoreId { get; set; }
        public string ReplicaDescription { get; set; }
        public SyncAccount SyncAccount { get; set; }
        public List<FolderInfo> KnownFolderList { get; set; } = new List<FolderInfo>();
    }
}
