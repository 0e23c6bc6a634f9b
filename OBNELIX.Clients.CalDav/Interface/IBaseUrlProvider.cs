/*
 * Supplies the CalDAV base URLs known for a given folder type.
 */
using System.Collections.Generic;
using OBNELIX.Model.SyncItems;

namespace OBNELIX.Clients.CalDav.Interface
{
    public interface IBaseUrlProvider
    {
        ICollection<CalDavBaseUrl> GetBaseUrlsByType(FolderType type);
    }
}
