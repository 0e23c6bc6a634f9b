/*
 * Exposes a server's options, URL, connection and the Requests helper for calling it.
 */
using OBNELIX.Clients.CalDav.Helpers;

namespace OBNELIX.Clients.CalDav.Interface
{
    public interface IServer
    {
        CalDavServerOptions Options { get; }
        DavUrl Url { get; }
        IConnection Connection { get; }
        Requests Requests { get; }
    }
}
