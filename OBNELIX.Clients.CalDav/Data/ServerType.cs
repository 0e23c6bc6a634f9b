/*
 * Distinguishes the kinds of server: CalDav, CardDav, PerUser and Other.
 */
namespace OBNELIX.Clients.CalDav.Data
{
    public enum ServerType
    {
        CalDav,
        CardDav,
        PerUser,
        Other
    }
}
