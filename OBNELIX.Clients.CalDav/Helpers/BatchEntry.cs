/*
 * Holds one item for a batch with its id, body and parent folder; the id is URL-decoded when set,
 * and equality, hashing and key filtering all use that decoded id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace OBNELIX.Clients.CalDav.Helpers
{
    public class BatchEntry : IEquatable<BatchEntry>
    {
        public BatchEntry(string itemId, string itemBody, string parentFolderId)
        {
            ItemId = itemId;
            ItemBody = itemBody;
            ParentFolderId = parentFolderId;
        }
        public bool IsDelete { get; set; }
        string itemId;
        public string ItemId
        {
            get
            {
                return itemId;
            }
            set
            {
                // Runs on every set, including the constructor, so "a%2Fb" is stored as "a/b".
                itemId = HttpUtility.UrlDecode(value);
            }
        }
        public string ItemBody;
        public string ParentFolderId;

        /// <summary>
        /// Ignores IsDelete, body and folder.
        /// </summary>
        public bool Equals(BatchEntry other) {
            return ItemId == other?.ItemId;
        }

        public override int GetHashCode() {
            return ItemId?.GetHashCode() ?? 0;
        }

        /// <summary>
        /// An empty key set gives false; an empty key matches any id.
        /// </summary>
        public bool IsWithinFilter(IReadOnlyCollection<string> keys) {
            return keys.Any(key => ItemId.Contains(key));
        }
    }
}
