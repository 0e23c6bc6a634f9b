namespace OBNELIX.Clients.CalDav.Data
{
    /// <summary>
    /// Values are set explicitly and out of order, so moving or adding members leaves the existing
    /// numbers unchanged.
    /// </summary>
    public enum DavItems {
        //
        // Summary:
        //     Indicates that the contents of the resource should conform to the CalDAV
        //     event requirements set forth in Section 4.3 of RFC 4791.

        VEVENT = 2,
        //
        // Summary:
        //     Indicates that the contents of the resource should conform to the CalDAV
        //     journal requirements set forth in Section 4.6 of RFC 4791.
        VJOURNAL = 5,
        //
        // Summary:
        //     Indicates that the contents of the resource should conform to the CalDAV
        //     to-do requirements set forth in Section 4.4 of RFC 4791.
        VTODO = 3,
    }

}
