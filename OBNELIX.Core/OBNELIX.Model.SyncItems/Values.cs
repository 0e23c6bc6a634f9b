/*
 * Value types that make up synced calendar and task items: a sensitivity class read from text,
 * notes that may hold HTML, alarms, attendees, organizers, attachments whose content is loaded on
 * demand, due dates, folder descriptions, item tags and lists of field indexes. FTSensitivity,
 * FTNotes, FTAttendee and FTAttachment override Equals and GetHashCode so that two instances
 * compare by chosen fields, not by reference. The records compare by all their properties. The
 * only shared state is the three static FTSensitivity instances.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using DDay.iCal;

namespace OBNELIX.Model.SyncItems
{
    /// <summary>
    /// The three standard CLASS values are shared static instances. Every other string produces a
    /// new instance, so compare with Equals, not with ==.
    /// </summary>
    public class FTSensitivity
    {
        public static readonly FTSensitivity Public = new FTSensitivity(ClassType.Public, "public");
        public static readonly FTSensitivity Private = new FTSensitivity(ClassType.Private, "private");
        public static readonly FTSensitivity Confidential = new FTSensitivity(ClassType.Confidential, "confidential");

        private FTSensitivity(ClassType value, string text)
        {
            Value = (int)value;
            ValueAsText = text;
        }

        public int Value { get; }

        public string ValueAsText { get; }

        /// <summary>
        /// Matching ignores case, and null gives null. "PUBLIC" returns the shared Public instance,
        /// whose text is "public". "Normal" builds a new instance that keeps the caller's casing
        /// "Normal". "X-Team" falls to Unknown with the text "X-Team".
        /// </summary>
        public static implicit operator FTSensitivity(string value)
        {
            switch (value?.ToLowerInvariant())
            {
                case null:
                    return null;
                case "public":
                    return Public;
                case "private":
                    return Private;
                case "confidential":
                    return Confidential;
                case "normal":
                    return new FTSensitivity(ClassType.Normal, value);
                case "personal":
                    return new FTSensitivity(ClassType.Personal, value);
                default:
                    return new FTSensitivity(ClassType.Unknown, value);
            }
        }

        /// <summary>
        /// Known kinds compare by Value alone, so "normal" equals "NORMAL". Unknown values also
        /// compare their text without case, so "x-a" equals "X-A" but not "x-b". Every Unknown
        /// value hashes to the same Value, which keeps the hash consistent with this test.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is FTSensitivity other && other.Value == Value
                && (Value != (int)ClassType.Unknown || string.Equals(other.ValueAsText, ValueAsText, StringComparison.OrdinalIgnoreCase));
        }

        public override int GetHashCode()
        {
            return Value;
        }

        public override string ToString()
        {
            return ValueAsText;
        }
    }

    // Names of the iCalendar CLASS values
    public static class NameClass
    {
        private static readonly string[] Names = { "public", "private", "confidential" };

        /// <summary>
        /// On a match, the stored lower-case name is returned, so "PUBLIC" with ignoreCase gives
        /// "public". A value starting with "x-" is accepted as given. With ignoreCase false,
        /// "X-foo" fails. Null returns false with name null.
        /// </summary>
        public static bool TryParse(string value, bool ignoreCase, out string name)
        {
            var comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            name = Array.Find(Names, x => string.Equals(x, value, comparison));
            if (name == null && value != null && value.StartsWith("x-", comparison))
            {
                name = value;
            }
            return name != null;
        }
    }

    public class FTNotes
    {
        public FTNotes(string text, bool isPlainText = true)
        {
            Text = text;
            IsPlainText = isPlainText;
        }

        public string Text { get; }

        public bool IsPlainText { get; }

        /// <summary>
        /// Line breaks (br tags and closing p tags) become newlines first. Then tags starting with
        /// a letter, slash or ! are removed, and entities are decoded. "&lt;p&gt;a &amp;amp;
        /// b&lt;/p&gt;&lt;br/&gt;c" gives "a &amp; b\n\nc". A bare "a &lt; b" is kept, because a
        /// space follows the &lt;.
        /// </summary>
        public string AsPlainText => IsPlainText || Text == null
            ? Text
            : WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(Text, @"<br\s*/?>|</p>", "\n", RegexOptions.IgnoreCase), @"<[a-zA-Z/!][^<>]*>", string.Empty));

        /// <summary>
        /// Compares the plain-text forms, so an HTML note and a plain note that decode to the same
        /// text are equal. The hash uses the same text.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is FTNotes other && other.AsPlainText == AsPlainText;
        }

        public override int GetHashCode()
        {
            return AsPlainText?.GetHashCode() ?? 0;
        }

        public override string ToString()
        {
            return AsPlainText;
        }
    }

    public record FTAlarm
    {
        public AlarmAction Action { get; set; }

        // trigger offset from the start of the event
        public TimeSpan Duration { get; set; }
    }

    public class FTAttendee : ICloneable
    {
        public string Email { get; set; }

        public string DisplayName { get; set; }

        public object Clone()
        {
            return MemberwiseClone();
        }

        public override bool Equals(object obj)
        {
            // Email ignores case but DisplayName must match exactly. The hash uses only Email, so
            // equal attendees always hash alike.
            return obj is FTAttendee other && string.Equals(other.Email, Email, StringComparison.OrdinalIgnoreCase) && other.DisplayName == DisplayName;
        }

        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(Email ?? string.Empty);
        }
    }

    public record FTOrganizer
    {
        public string Email { get; set; }

        public string DisplayName { get; set; }

        public bool IsSelf { get; set; }
    }

    /// <summary>
    /// Holds no content itself. Each OpenContent call passes this attachment to the loader given at
    /// construction and returns whatever stream the loader produces. Equality looks only at Id and
    /// Size, ignoring Url, FileName, ContentType and ETag.
    /// </summary>
    public class FTAttachment
    {
        private readonly Func<FTAttachment, Stream> contentLoader;

        public FTAttachment(Func<FTAttachment, Stream> contentLoader)
        {
            this.contentLoader = contentLoader;
        }

        public string Id { get; set; }
        public string Url { get; set; }
        public string FileName { get; set; }
        public string ContentType { get; set; }
        public uint Size { get; set; }
        public string ETag { get; set; }

        public Stream OpenContent()
        {
            return contentLoader(this);
        }

        public override bool Equals(object obj)
        {
            return obj is FTAttachment other && other.Id == Id && other.Size == Size;
        }

        public override int GetHashCode()
        {
            return Id?.GetHashCode() ?? 0;
        }
    }

    // A due date: a date alone, or a date with its time of day and the UTC moment
    public sealed record FTDateTime(DateTime Date, TimeSpan TimeOfDay, DateTime? Utc, bool HasTime)
    {
        public static FTDateTime FromDate(DateTime date)
        {
            return new FTDateTime(date.Date, TimeSpan.Zero, null, false);
        }

        /// <summary>
        /// Like FromDate, this cuts the time off date. The time of day must therefore come through
        /// timeOfDay, and the absolute moment through utc.
        /// </summary>
        public static FTDateTime FromDateTime(DateTime date, TimeSpan timeOfDay, DateTime utc)
        {
            return new FTDateTime(date.Date, timeOfDay, utc, true);
        }
    }

    public record FTTaskAlarm
    {
        public DateTime Date { get; set; }
    }

    public class Tags
    {
        public Tags(ItemType itemType, FolderInfo folder, ItemSyncStatus syncStatus = ItemSyncStatus.None, string category = null, string color = null)
        {
            ItemType = itemType;
            Folder = folder;
            SyncStatus = syncStatus;
            Category = category;
            Color = color;
        }

        public ItemType ItemType { get; }
        public FolderInfo Folder { get; }
        public ItemSyncStatus SyncStatus { get; }
        public string Category { get; }
        public string Color { get; }
    }

    /// <summary>
    /// All values are fixed at construction except IsDefault and AccessRights, which can be changed
    /// later. ToString gives, for example, "Calendar 'Work' [abc]".
    /// </summary>
    public class FolderInfo
    {
        public FolderInfo(FolderType folderType, string displayName, string primaryId, string parentId, string timeZone, bool isDefault, bool isHidden,
            AccessRights accessRights, string globalId)
        {
            FolderType = folderType;
            DisplayName = displayName;
            PrimaryId = primaryId;
            ParentId = parentId;
            TimeZone = timeZone;
            IsDefault = isDefault;
            IsHidden = isHidden;
            AccessRights = accessRights;
            GlobalId = globalId;
        }

        public FolderType FolderType { get; }
        public string DisplayName { get; }
        public string PrimaryId { get; }
        public string ParentId { get; }
        public string TimeZone { get; }
        public bool IsDefault { get; set; }
        public bool IsHidden { get; }
        public AccessRights AccessRights { get; set; }
        public string GlobalId { get; }

        public override string ToString()
        {
            return string.Format("{0} '{1}' [{2}]", FolderType, DisplayName, PrimaryId);
        }
    }

    public class MissingDataOptions
    {
        /// <summary>
        /// Each call returns a fresh instance with its own empty lists.
        /// </summary>
        public static MissingDataOptions GetNew()
        {
            return new MissingDataOptions();
        }

        // indexes of the fields (SyncItem.SyncItemSubjectIndex, SyncItemNotesIndex) written to / cut by the service
        public ICollection<int> UpdatedFields { get; } = new List<int>();

        public ICollection<int> MissedFields { get; } = new List<int>();
    }
}
