/*
 * Logs a failed action on a sync item as an error carrying the exception.
 */
using System;
using FT.Logging;
using OBNELIX.Model.SyncItems;

namespace OBNELIX.Clients.Utilities
{
    public static class ClientErrorHandlerExtension
    {
        public static void LogItemCreationFailure(this IAbstractLogger log, SyncItem item, string action, Exception ex, string details = null)
        {
            // A null item leaves the descriptor blank; the ". Service answered: ..." suffix
            // appears only when details are non-empty.
            log.ErrorException(string.Format("Failed to {0} item {1}{2}", action, item?.GetDescriptor(),
                string.IsNullOrEmpty(details) ? string.Empty : ". Service answered: " + details), ex);
        }
    }
}
