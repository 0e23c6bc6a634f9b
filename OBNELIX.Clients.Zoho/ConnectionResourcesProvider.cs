/*
 * Supplies the user name and password given at construction, a fixed browser User-Agent and an
 * internal base URL provider to the shared CalDAV connection code.
 */
using OBNELIX.Clients.CalDav.Interface;

namespace OBNELIX.Clients.Zoho
{
    public class ConnectionResourcesProvider : IConnectionResourceProvider
    {
        public string UserName { get; }
        public string Password { get; }
        // the User-Agent of OBNELIX.Clients.CalDav.InternalResourceProvider (internal there)
        public string UserAgent => "Mozilla/5.0 (Windows NT 6.1; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/31.0.1650.57 Safari/537.36";
        /// <summary>
        /// Every read of this property creates a new base URL provider.
        /// </summary>
        public IBaseUrlProvider BaseUrlProvider => new InternalBaseUrlProvider();

        public ConnectionResourcesProvider(string userName, string password)
        {
            UserName = userName;
            Password = password;
        }
    }
}
