/*
 * Common base for service clients that sync items of one type for one account. The constructor
 * fixes the client's identity and logger and may seed the folder list. FolderCache loads that list
 * lazily through the subclass's FetchFoldersInternal, and callers force a reload by nulling
 * folderCache. SyncItemCache keeps converted items by provider id for GetSyncItemFromCache.
 * FetchItemsInternal turns entries into items in fixed-size batches through a loader and a
 * converter that the subclass supplies.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using FT.Logging;
using OBNELIX.Clients.Data;
using OBNELIX.Model.SyncItems;

namespace OBNELIX.Clients
{
    public abstract class BaseClient
    {
        /// <summary>
        /// Entries per loader call; 120 entries are loaded as batches of 50, 50 and 20.
        /// </summary>
        private const int FetchBatchSize = 50;

        /// <summary>
        /// Null means not loaded yet; the FolderCache getter refills it on next access.
        /// </summary>
        protected List<FolderInfo> folderCache;

        protected BaseClient(SyncSystem syncSystem, FolderType itemType, string userName, IEnumerable<FolderInfo> knownFolders)
        {
            SyncSystem = syncSystem;
            // Converts by underlying value through byte, so FolderType and ItemType must agree on
            // their numbers.
            ItemType = (ItemType)(byte)itemType;
            AccountDescription = userName;
            ClientDescription = string.Format("{0}_{1}_{2}", syncSystem, ItemType, userName);
            Log = new TraceLogger(GetType().Name + " " + AccountDescription);
            // An empty list is treated like none, leaving the cache null so the first access
            // fetches from the service.
            if (knownFolders != null && knownFolders.Any())
            {
                folderCache = knownFolders.ToList();
            }
        }

        public SyncSystem SyncSystem { get; }

        public ItemType ItemType { get; }

        public string AccountDescription { get; }

        public bool IsConnected { get; set; }

        public virtual bool IsFolderCreationSupported
        {
            get { return false; }
        }

        public virtual bool IsMoveFolderSupported
        {
            get { return false; }
        }

        public List<FolderInfo> FolderCache
        {
            get
            {
                if (folderCache == null)
                {
                    // The getter returns whatever FetchFoldersInternal leaves in folderCache, so
                    // that method must assign it.
                    FetchFoldersInternal();
                }
                return folderCache;
            }
        }

        protected string ClientDescription { get; }

        protected IAbstractLogger Log { get; }

        protected RequestExecutionManager RequestExecutionManager { get; set; }

        protected bool AvoidReloadsForNonSyncScenarios { get; set; }

        protected SyncItemCache ItemCache { get; } = new SyncItemCache();

        protected List<FolderInfo> FailedItemFetchForFolders { get; } = new List<FolderInfo>();

        public List<FolderInfo> FetchFolders()
        {
            // Dropping the cache makes the getter fetch anew instead of returning the seeded or
            // earlier list.
            folderCache = null;
            return FolderCache;
        }

        public FolderInfo CreateFolder(FolderInfo folder)
        {
            return CreateFolderInternal(folder);
        }

        public FolderInfo UpdateFolder(FolderInfo targetFolder, FolderInfo newFolderInfo)
        {
            return UpdateFolderInternal(targetFolder, newFolderInfo);
        }

        public abstract IServerInfo GetServerInfo();

        public abstract SyncItem AddItemFromProvider(SyncItem sourceItem, FolderInfo targetFolder, ulong changeVersionTick);

        public abstract bool DeleteFolder(FolderInfo folder);

        public abstract bool DeleteItem(string providerId, FolderInfo folder, bool throwOnException = true);

        public abstract IEnumerable<SyncItem> FetchItems(List<FolderInfo> folders, FetchOptions options);

        public abstract SyncItem PrepareEmptyItem();

        public abstract SyncItem UpdateItemFromProvider(string targetItemId, SyncItem sourceItem, FolderInfo targetFolder, ulong changeVersionTick);

        public abstract IBatchManager GetBatchManager(BatchManagerOptions options, IAbstractLogger log);

        public abstract bool UpdateItemMembership(string targetItemId, FolderInfo folderToUpdate, bool remove, SyncItem cachedItem, out SyncItem updatedSyncItem);

        public abstract SyncItem UpdateCacheWithItemFromService(string itemAddress, FolderInfo folder, ulong changeVersionTick, out object objectFromService);

        protected abstract FolderInfo CreateFolderInternal(FolderInfo folderToInsert);

        protected abstract void FetchFoldersInternal();

        protected abstract FolderInfo UpdateFolderInternal(FolderInfo targetFolder, FolderInfo newFolderInfo);

        protected FolderInfo GetFolderFromCache(FolderInfo folder, bool reload = false)
        {
            if (folder == null) return null;
            if (reload) folderCache = null;

            var cached = FolderCache.FirstOrDefault(x => x.PrimaryId == folder.PrimaryId);
            // A miss without reload may mean the cache is stale, so it is fetched once more and
            // searched again; with reload the fresh list is searched only once, so no fetch
            // repeats.
            if (cached == null && !reload)
            {
                folderCache = null;
                cached = FolderCache.FirstOrDefault(x => x.PrimaryId == folder.PrimaryId);
            }
            return cached;
        }

        protected SyncItem GetSyncItemFromCache(string providerId)
        {
            SyncItem item;
            // A null id returns null before the lookup, since Dictionary rejects null keys with an
            // exception.
            return providerId != null && ItemCache.TryGetValue(providerId, out item) ? item : null;
        }

        // Loads the entries in batches and converts the ones the service returned. A batch that failed as a
        // whole because of some item's data (ItemDataInvalid) is loaded again entry by entry.
        protected IEnumerable<TSyncItem> FetchItemsInternal<TEntry, TSyncItem>(IEnumerable<TEntry> entries,
            Func<IEnumerable<TEntry>, ResponseCollection<TEntry>> loader, Func<TEntry, TSyncItem> converter)
        {
            // The iterator is lazy: nothing is loaded until the result is enumerated, and each
            // batch is loaded only when the caller reaches it.
            foreach (var batch in entries.Chunk(FetchBatchSize))
            {
                var responses = loader(batch);
                var failed = 0;
                foreach (var response in responses)
                {
                    // An ItemDataInvalid response is loaded again on its own; any other response
                    // is wrapped as a one-item collection so both cases share the loop below.
                    var singles = response.ErrorCode == ResponseResult.ItemDataInvalid
                        ? loader(new[] { response.Item })
                        : new ResponseCollection<TEntry> { response };
                    foreach (var single in singles)
                    {
                        if (single.ErrorCode != ResponseResult.Success)
                        {
                            // Counts failures from either path, including single reloads that
                            // still fail; such items are skipped, not thrown.
                            failed++;
                            continue;
                        }
                        yield return converter(single.Item);
                    }
                }

                // The warning follows the batch's last yielded item, so a caller that stops
                // enumerating inside a batch never gets it; two failures in a full batch log "2 of
                // 50 items...".
                if (failed > 0)
                {
                    Log.Warn(string.Format("{0} of {1} items could not be loaded for {2}", failed, batch.Length, AccountDescription));
                }
            }
        }
    }

    /// <summary>
    /// Dictionary of items by provider id; AddOrUpdate overwrites an existing id, and enumeration
    /// yields the items without their ids.
    /// </summary>
    public class SyncItemCache : IEnumerable<SyncItem>
    {
        private readonly Dictionary<string, SyncItem> items = new Dictionary<string, SyncItem>();

        public void AddOrUpdate(string providerId, SyncItem item)
        {
            items[providerId] = item;
        }

        public bool TryRemove(string providerId)
        {
            return items.Remove(providerId);
        }

        public bool TryGetValue(string providerId, out SyncItem item)
        {
            return items.TryGetValue(providerId, out item);
        }

        public IEnumerator<SyncItem> GetEnumerator()
        {
            return items.Values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
