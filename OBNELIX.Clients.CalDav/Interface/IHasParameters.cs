/*
 * Turns an object into name/value parameters and restores it from a value plus parameters.
 */
using System.Collections.Specialized;

namespace OBNELIX.Clients.CalDav.Interface
{

	public interface IHasParameters
    {
        NameValueCollection GetParameters();

        void Deserialize(string value, NameValueCollection parameters);
    }
}
