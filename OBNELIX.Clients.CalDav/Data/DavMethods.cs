/*
 * WebDAV and CalDAV verbs; Requests sends each member's name, through ToString, as the HTTP
 * method.
 */
namespace OBNELIX.Clients.CalDav.Data
{
    public enum DavMethods {
        DELETE = 0,
        MKCALENDAR = 1,
        PROPFIND = 2,
        PROPPATCH = 3,
        PUT = 4,
        REPORT = 5,
        //HTTP methods
        MOVE = 6,
        OPTIONS = 7,
        GET = 8
    }
}
