/*
 * Matches the response elements of a WebDAV multistatus document to pending batch entries and
 * copies each returned body onto its entry. FromNode reads the href and, from a propstat whose
 * status contains 200, the named data element. LinkToEntries keeps nodes with an href, derives a
 * key with FilterBy and looks it up in sourceItems.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using OBNELIX.Clients.Helpers;

namespace OBNELIX.Clients.CalDav.Helpers
{
    internal class XmlToBatchEntriesSelector
    {
        readonly string resourceType;
        readonly string dataNodeName;

        public XmlToBatchEntriesSelector(string resourceType, string dataNodeName)
        {
            this.resourceType = resourceType;
            this.dataNodeName = dataNodeName;
        }

        NodeData FromNode(XmlElement node)
        {
            var nodeData = NodeData.GetEmpty();
            var id = node.GetChild("href", "D:");
            // A response whose href lacks resourceType comes back empty and is dropped by IsValid.
            if (id == null || !id.InnerText.Contains(resourceType)) return nodeData;

            nodeData.Id = id.InnerText;

            var propstat = node.GetChild("propstat", "D:");
            var status = propstat?.GetChild("status", "D:");

            // Only the first propstat is checked. If it is not 200, such as "HTTP/1.1 404 Not
            // Found", the Id is kept without a body, so the entry still matches and gets a null
            // ItemBody.
            if (status == null || !status.InnerText.Contains("200")) return nodeData;

            var prop = propstat.GetChild("prop", "D:");
            if (prop == null) return nodeData;

            var body = prop.GetChild(dataNodeName, "D:");
            nodeData.Body = body?.InnerText;

            return nodeData;
        }

        struct NodeData
        {
            public string Id;
            public string Body;

            public static NodeData GetEmpty()
            {
                return new NodeData
                {
                    Id = null,
                    Body = null
                };
            }

            public static bool IsValid(NodeData item)
            {
                return !string.IsNullOrEmpty(item.Id);
            }
        }

        /// <summary>
        /// The result is lazy: ItemBody is assigned only during enumeration, and again on each
        /// enumeration. Two responses with the same key yield the same entry twice, and the later
        /// body remains.
        /// </summary>
        public IEnumerable<BatchEntry> LinkToEntries(XmlDocument xmlDocument, Dictionary<string, BatchEntry> sourceItems)
        {
            var nodes = xmlDocument.GetElementsByTagName("response", "DAV:");

            var baseTemplate = "/BEGIN:VCALENDAR.*?END:VCALENDAR|/BEGIN:VCARD.*?END:VCARD";
            return nodes.Cast<XmlElement>()
                .Select(FromNode)
                .Where(NodeData.IsValid)
                .Where(x => sourceItems.ContainsKey(x.Id.FilterBy(baseTemplate)))
                .Select(x =>
                {
                    sourceItems[x.Id.FilterBy(baseTemplate)].ItemBody = x.Body;
                    return sourceItems[x.Id.FilterBy(baseTemplate)];
                });
        }
    }
}
