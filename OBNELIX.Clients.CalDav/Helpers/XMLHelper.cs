/*
 * Walks a path of child names one level per name, trying the namespace prefixes used by different
 * DAV servers. A missing step yields null rather than an exception.
 */
using System.Collections.Generic;
using System.Xml;

namespace OBNELIX.Clients.CalDav.Helpers
{
    public static class XMLHelper
    {
        public static XmlElement GetChild(this XmlElement element, ICollection<string> propList, string def = "D:")
        {
            var result = element;
            try
            {
                foreach (var p in propList)
                {
                    // The indexer matches qualified names, so each prefix is tried in turn and
                    // then the bare name. For example, "propstat" finds "d:propstat" on the second
                    // try.
                    result = result[def + p] ??
                             result["d:" + p] ??
                             result["DAV:" + p] ??
                             result["dav:" + p] ??
                             result["CAL:" + p] ??
                             result["cal:" + p] ??
                             result["C:" + p] ??
                             result["c:" + p] ??
                             result["B:" + p] ??
                             result["b:" + p] ??
                             result[p ?? ""];
                }
            }
            catch
            {
                // A step after a miss throws on the null element, so catching here makes any
                // missing step, or a null propList, return null.
                result = null;
            }

            return result;
        }

        public static XmlElement GetChild(this XmlElement element, string prop, string def = "D:")
        {
            return element.GetChild(new List<string> { prop }, def);
        }
    }
}
