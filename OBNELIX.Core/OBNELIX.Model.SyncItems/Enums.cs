/*
 * Enumerations shared by the sync item model. Several members are aliases of one value: in
 * FolderType, Calendar and Appointment equal Event and Tasks equals Task; in Importance, Down
 * equals Low and Up equals High. A switch therefore cannot have separate cases for both names of
 * one value, and comparisons treat them as the same.
 */
namespace OBNELIX.Model.SyncItems
{
    public enum SyncSystem
    {
        CalDav,
        Zoho,
        Yahoo
    }

    public enum FolderType : byte
    {
        Contacts = 1,
        Event = 2,
        Calendar = Event,
        Appointment = Event,
        Task = 3,
        Tasks = Task
    }

    /// <summary>
    /// The byte values match FolderType, 2 for events and 3 for tasks, so a cast between the two
    /// keeps the kind; there is no item type for contacts.
    /// </summary>
    public enum ItemType : byte
    {
        Event = 2,
        Task = 3
    }

    public enum AccessRights
    {
        None,
        ReadOnly,
        Update,
        Owner
    }

    public static class PermissionType
    {
        public const AccessRights Update = AccessRights.Update;
    }

    public enum FTLogLevel
    {
        debug,
        Full
    }

    public enum ItemSyncStatus
    {
        None,
        Read
    }

    public enum OccurrenceType
    {
        Single,
        Master,
        Exception
    }

    public enum BusyStatus
    {
        Free,
        Busy
    }

    public enum ResponseStatus
    {
        Accepted,
        Declined,
        Tentatively
    }

    public enum Importance
    {
        None,
        Low,
        Normal,
        High,
        Down = Low,
        Up = High
    }

    public enum TaskStatus
    {
        NotStarted,
        Started,
        Completed,
        Deferred
    }

    // the codes of FTSensitivity.Value
    public enum ClassType
    {
        Unknown,
        Normal,
        Personal,
        Private,
        Confidential,
        Public
    }
}
