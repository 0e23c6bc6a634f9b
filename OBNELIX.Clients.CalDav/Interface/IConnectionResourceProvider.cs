/*
 * Supplies the credentials, user agent and base-URL source for a connection.
 */
namespace OBNELIX.Clients.CalDav.Interface
{
    public interface IConnectionResourceProvider
    {
        string UserName { get; }
        string Password { get; }
        IBaseUrlProvider BaseUrlProvider { get; }
        string UserAgent { get; }
    }
}
