/*
 * XNamespace values for the WebDAV and CalDAV XML element names.
 */
using System.Xml.Linq;

namespace OBNELIX.Clients.CalDav.Helpers.Common
{
	public static class Common
	{
		public static readonly XNamespace Dav = "DAV:";
		public static readonly XNamespace CalDav = "urn:ietf:params:xml:ns:caldav";
	}
}
