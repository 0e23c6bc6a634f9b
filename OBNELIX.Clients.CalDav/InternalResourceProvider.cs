/*
 * Provides the fixed credentials, user agent and a single base URL given at construction. The base
 * URL provider returns exactly one candidate for task and appointment folders, so DavServer.Logon
 * makes only one attempt, with ExtractUserPrincipalFirst set. Any other folder type throws.
 */
using System;
using System.Collections.Generic;
using OBNELIX.Clients.CalDav.Data;
using OBNELIX.Clients.CalDav.Interface;
using OBNELIX.Helper;
using OBNELIX.Model.SyncItems;

namespace OBNELIX.Clients.CalDav
{
    internal class InternalResourceProvider : IConnectionResourceProvider
    {
        private string url;
        public string UserName { get; }
        public string Password { get; }
        public string UserAgent => "Mozilla/5.0 (Windows NT 6.1; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/31.0.1650.57 Safari/537.36";
        /// <summary>
        /// A new provider wrapping the same URL is created on every access.
        /// </summary>
        public IBaseUrlProvider BaseUrlProvider => new InternalBaseUrlProvider(url);

        internal InternalResourceProvider(string username, string password, string url)
        {
            this.UserName = username;
            this.Password = password;
            this.url = url;
        }
    }

    public class InternalBaseUrlProvider : IBaseUrlProvider
    {
        private string url;

        public InternalBaseUrlProvider(string url)
        {
            this.url = url;
        }

        /// <summary>
        /// One entry for tasks or appointments; any other folder type throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public ICollection<CalDavBaseUrl> GetBaseUrlsByType(FolderType type)
        {
            switch (type)
            {
                case FolderType.Task:
                case FolderType.Appointment:
                    return new List<CalDavBaseUrl>
                        {
                            new CalDavBaseUrl { BaseUrl = url, ExtractUserPrincipalFirst = true, ServerType = OBNELIX.Clients.CalDav.Data.ServerType.CalDav }
                        };
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
