/*
 * Emulates a batch interface for clients that handle one item at a time. Execute first hands all
 * inserts to PreInsert. It then fetches all selects in one call to the Select callback. Only then
 * does it run the inserts, updates and deletes one by one through IBatchManagerSimulatorClient.
 * The result list has one entry per operation in input order, and failures are reported in each
 * result's Exception rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FT.Logging;
using OBNELIX.Model.SyncItems;

namespace OBNELIX.Clients
{
    public enum BatchOperation
    {
        Insert,
        Update,
        Delete,
        Select
    }

    public class BatchManagerOptions
    {
    }

    public class SyncItemBatchOperation
    {
        public BatchOperation Operation { get; set; }

        public string ItemId { get; set; }

        public SyncItem Item { get; set; }
    }

    public class SyncItemBatchOperationResult
    {
        public BatchOperation Operation { get; set; }

        public string ItemId { get; set; }

        public SyncItem Item { get; set; }

        public Exception Exception { get; set; }
    }

    public interface IBatchManager
    {
        List<SyncItemBatchOperationResult> Execute(List<SyncItemBatchOperation> operations);
    }

    public interface IBatchManagerSimulatorClient
    {
        SyncItem AddItem(SyncItem sourceItem, List<FolderInfo> folders, out MissingDataOptions options);

        SyncItem UpdateItem(string providerId, SyncItem sourceItem, List<FolderInfo> folders, out MissingDataOptions options);

        bool DeleteItem(string providerId, FolderInfo folder, bool throwOnException = true);
    }

    // Runs a batch one operation at a time through the client; results come in the order of the operations.
    public class BatchManagerSimulator : IBatchManager
    {
        private readonly IBatchManagerSimulatorClient client;
        private readonly IAbstractLogger log;

        public BatchManagerSimulator(IBatchManagerSimulatorClient client, BatchManagerOptions options, IAbstractLogger log)
        {
            this.client = client;
            this.log = log;
        }

        /// <summary>
        /// Must be set whenever a batch holds Select operations, and must return at least one
        /// result per select in the same order, because Execute dequeues one for each.
        /// </summary>
        public Func<List<SyncItemBatchOperation>, bool, List<SyncItemBatchOperationResult>> Select { get; set; }

        /// <summary>
        /// Receives all insert operations at once before any of them runs; null skips the step.
        /// </summary>
        public Action<List<SyncItemBatchOperation>> PreInsert { get; set; }

        public List<SyncItemBatchOperationResult> Execute(List<SyncItemBatchOperation> operations)
        {
            log.Debug("Executing a batch of {0} operations", operations.Count);

            var inserts = operations.Where(x => x.Operation == BatchOperation.Insert).ToList();
            if (inserts.Count > 0)
            {
                PreInsert?.Invoke(inserts);
            }

            var selects = operations.Where(x => x.Operation == BatchOperation.Select).ToList();
            var selected = new Queue<SyncItemBatchOperationResult>(selects.Count > 0 ? Select(selects, false) : new List<SyncItemBatchOperationResult>());

            return operations.Select(x => x.Operation == BatchOperation.Select ? selected.Dequeue() : Run(x)).ToList();
        }

        private SyncItemBatchOperationResult Run(SyncItemBatchOperation operation)
        {
            var result = new SyncItemBatchOperationResult { Operation = operation.Operation, ItemId = operation.ItemId };
            // Insert and update pass the item's folders; delete uses the first of them, or none
            // when the item or its folders are null.
            var folders = operation.Item?.Folders;
            MissingDataOptions missingData;
            try
            {
                switch (operation.Operation)
                {
                    case BatchOperation.Insert:
                        result.Item = client.AddItem(operation.Item, folders, out missingData);
                        break;

                    case BatchOperation.Update:
                        result.Item = client.UpdateItem(operation.ItemId, operation.Item, folders, out missingData);
                        break;

                    case BatchOperation.Delete:
                        // Called with throwOnException false, so a false answer is turned into
                        // this result's exception instead.
                        if (!client.DeleteItem(operation.ItemId, folders?.FirstOrDefault(), false))
                        {
                            result.Exception = new Exception(string.Format("Deletion of item [{0}] failed", operation.ItemId));
                        }
                        // Returns early because deletes carry no result item and would otherwise
                        // fail the null check below.
                        return result;
                }

                if (result.Item == null)
                {
                    // A null answer from the client counts as failure; the message names the
                    // operation and the target id, or the source's ProviderId when no id was
                    // given.
                    result.Exception = new Exception(string.Format("{0} of item [{1}] failed", operation.Operation, operation.ItemId ?? operation.Item?.ProviderId));
                }
                else
                {
                    // On success the id comes from the returned item, so an insert reports the id
                    // the client returned.
                    result.ItemId = result.Item.ProviderId;
                }
            }
            catch (Exception ex)
            {
                // Client exceptions are caught per operation, so one failure does not stop the
                // rest of the batch.
                result.Exception = ex;
            }
            return result;
        }
    }
}
