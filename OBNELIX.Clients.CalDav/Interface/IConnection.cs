/*
 * Authorize returns the request to use; callers continue with that returned request.
 */
using System.Net;

namespace OBNELIX.Clients.CalDav.Interface
{
    public interface IConnection
    {
        WebRequest Authorize(WebRequest request);
        IConnectionResourceProvider ConnectionResources { get; }
    }
}
