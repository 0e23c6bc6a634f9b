/*
 * Tags a response with its kind; StatusValueHeader is the only kind defined.
 */
namespace OBNELIX.Clients.CalDav.Interface
{
    public enum ResponseType
    {
        StatusValueHeader
    }

    public interface IResponse
    {
        ResponseType ResponseType { get; }
    }
}
