/*
 * One candidate base URL for logon, with the server type and discovery flags.
 */
using OBNELIX.Clients.CalDav.Data;

namespace OBNELIX.Clients.CalDav.Interface
{
    public class CalDavBaseUrl
    {
        public ServerType ServerType { get; set; }
        public string BaseUrl { get; set; }
        public string RootCollectionId { get; set; }
        public bool ExtractUserPrincipalFirst { get; set; }
    }
}
