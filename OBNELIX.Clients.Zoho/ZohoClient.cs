/*
 * Sets up a CalDAV client for the Zoho sync system and supplies the base URLs to try for each
 * folder type. The client passes the credentials, folder type, known folders and request settings
 * to the CalDavClient base, tagged with SyncSystem.Zoho. The URL provider returns no URLs for
 * contacts. For calendars and tasks it returns the OBNELIX_ZOHO_URL environment variable when that
 * is set, and otherwise two fixed Zoho endpoints.
 */
using OBNELIX.Clients.CalDav;
using OBNELIX.Clients.CalDav.Data;
using OBNELIX.Clients.CalDav.Interface;
using OBNELIX.Model.SyncItems;
using System;
using System.Collections.Generic;

namespace OBNELIX.Clients.Zoho
{
    public class ZohoClient : CalDavClient
    {
        public ZohoClient(string userName, string password, FolderType itemType, IEnumerable<FolderInfo> knownFolders, RequestExecutionManagerSettings remSettings)
            : base(SyncSystem.Zoho, new ConnectionResourcesProvider(userName, password), itemType, knownFolders, remSettings)
        {
        }
    }

    public class InternalBaseUrlProvider : IBaseUrlProvider
    {
        public InternalBaseUrlProvider()
        {

        }

        public ICollection<CalDavBaseUrl> GetBaseUrlsByType(FolderType type)
        {
            switch (type)
            {
                case FolderType.Contacts:
                    // Contacts get an empty list rather than an exception, so there are no URLs to
                    // try.
                    return new List<CalDavBaseUrl>();
                case FolderType.Calendar:
                case FolderType.Tasks:
                    // When the variable is set, this one URL replaces both default endpoints.
                    if (Environment.GetEnvironmentVariable("OBNELIX_ZOHO_URL") is string url)
                        return new List<CalDavBaseUrl> { new CalDavBaseUrl { BaseUrl = url, ExtractUserPrincipalFirst = true, ServerType = ServerType.CalDav } };
                    return new List<CalDavBaseUrl>
                    {
                        new CalDavBaseUrl
                        {
                            BaseUrl = "https://calendar.zoho.eu/",
                            ExtractUserPrincipalFirst = true,
                            ServerType = ServerType.CalDav
                        },
                        new CalDavBaseUrl
                        {
                            BaseUrl = "https://calendar.zoho.com/",
                            ExtractUserPrincipalFirst = true,
                            ServerType = ServerType.CalDav
                        }
                    };
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
