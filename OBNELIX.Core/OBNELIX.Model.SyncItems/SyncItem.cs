/*
 * Base of every sync item. It holds identity and bookkeeping properties plus SyncField values, and
 * implements comparison, cloning and missing-data handling by reflection over the runtime type's
 * properties. GetModifiedFields checks a cached copy through HasSameCoreData and the notes field,
 * and CopyTo clones each field so a copy shares no field state. SetMissingData extracts through
 * the subclass and reapplies at once; ReapplyMissingData can run again later. The extensions at
 * the end apply the keep-and-restore rule to one field at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FT.Logging;

namespace OBNELIX.Model.SyncItems
{
    public abstract class SyncItem
    {
        public const int SyncItemSubjectIndex = 0;
        public const int SyncItemNotesIndex = 1;

        protected static IAbstractLogger Log { get; } = new TraceLogger(nameof(SyncItem));

        // "address~recurrenceId" names an occurrence of the item stored at "address"
        public static string FixProviderId(string providerId)
        {
            // Example: "cal/abc~1" becomes "cal/abc". "cal~x/abc" is unchanged because a '/'
            // follows the tilde, as are a leading '~', a value ending in ".ics" and null.
            var index = providerId?.LastIndexOf('~') ?? -1;
            return index > 0 && providerId.IndexOf('/', index) < 0 && !providerId.EndsWith(".ics", StringComparison.OrdinalIgnoreCase)
                ? providerId.Substring(0, index)
                : providerId;
        }

        public abstract ItemType ItemType { get; }

        public string ProviderId { get; set; }
        public bool IsDeleted { get; set; }
        public bool IsWellConstructed { get; set; }
        public Exception CreationException { get; set; }
        public List<FolderInfo> Folders { get; set; }
        public SyncSystem OriginalSystem { get; set; }
        public DateTime UpdatedDate { get; set; }
        public Tags Tags { get; set; }
        public ulong FullyUpdatedOnTick { get; set; }

        // what the service of this item could not store from the item it was written from (an item of the same kind)
        public object MissingData { get; set; }

        public virtual bool IsChangeDateTimeAlwaysCorrect => true;

        /// <summary>
        /// No limit by default; a subclass can lower it.
        /// </summary>
        public virtual int SubjectLengthLimit => int.MaxValue;

        public SyncField<string> Subject { get; set; } = new SyncField<string>();
        public NotesField Notes { get; set; } = new NotesField();
        public SyncListField<string> Categories { get; set; } = new SyncListField<string>();
        public SyncField<FTSensitivity> Sensitivity { get; set; } = new SyncField<FTSensitivity>();
        public SyncListField<FTRecurrencePattern> Recurrence { get; set; } = new SyncListField<FTRecurrencePattern>();

        public string GetDescriptor(FTLogLevel level = FTLogLevel.debug)
        {
            var text = string.Format("{0} '{1}' [{2}]", GetType().Name, Subject.FieldValue, ProviderId);
            // The Full level appends dates, flags, the first folder and the subclass's GetDetails
            // text; other levels give only the type, subject and ProviderId.
            return level == FTLogLevel.Full
                ? text + string.Format(", updated {0:o}, deleted {1}, well constructed {2}, folder {3}{4}", UpdatedDate, IsDeleted, IsWellConstructed,
                    Folders?.FirstOrDefault(), GetDetails())
                : text;
        }

        // index SyncItemSubjectIndex stands for every field but the notes, SyncItemNotesIndex for the notes
        public IReadOnlyCollection<int> GetModifiedFields(SyncItem cachedItem)
        {
            if (cachedItem == null)
            {
                // With no cached copy, both groups count as changed.
                return new[] { SyncItemSubjectIndex, SyncItemNotesIndex };
            }
            var result = new List<int>();
            // Any differing field other than the notes, such as Recurrence or Categories, adds the
            // subject index once.
            if (!HasSameCoreData(cachedItem))
            {
                result.Add(SyncItemSubjectIndex);
            }
            if (!Notes.HasSameValue(cachedItem.Notes))
            {
                result.Add(SyncItemNotesIndex);
            }
            return result;
        }

        public void SetMissingData(SyncItem source, MissingDataOptions options)
        {
            // The kept data are replaced, not merged, so a null result drops what was kept before.
            MissingData = ExtractMissingDataFrom(source, options);
            ReapplyMissingData();
        }

        public void ReapplyMissingData()
        {
            // Only a SyncItem value is reapplied; null or any other object is skipped.
            if (MissingData is SyncItem missingData)
            {
                ApplyMissingDataFrom(missingData);
            }
        }

        public SyncItem Clone()
        {
            return CloneInternal();
        }

        protected abstract SyncItem CloneInternal();

        protected abstract SyncItem ExtractMissingDataFrom(SyncItem source, MissingDataOptions options);

        protected abstract bool ApplyMissingDataFrom(SyncItem missingData);

        protected virtual string GetDetails()
        {
            return string.Empty;
        }

        protected virtual bool HasSameCoreData(SyncItem other)
        {
            // Compares only public SyncField properties declared on a type other also is, and
            // skips Notes, which GetModifiedFields checks separately.
            return FieldProperties(other).Where(x => x.Name != nameof(Notes))
                .All(x => ((SyncField)x.GetValue(this)).HasSameValue((SyncField)x.GetValue(other)));
        }

        // copies every property (fields as copies of their own) onto the target
        protected SyncItem CopyTo(SyncItem target)
        {
            // Includes non-public properties, but only those with a getter and a setter, no index
            // parameters, and declared on a type target also is. Values that are neither fields
            // nor folder lists are assigned as they are.
            foreach (var property in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(x => x.CanRead && x.CanWrite && x.GetIndexParameters().Length == 0 && x.DeclaringType.IsInstanceOfType(target)))
            {
                var value = property.GetValue(this);
                if (value is SyncField field)
                {
                    value = field.CloneField();
                }
                else if (value is List<FolderInfo> folders)
                {
                    // Folder lists get a fresh list, so adding or removing folders on the copy
                    // leaves this item unchanged.
                    value = new List<FolderInfo>(folders);
                }
                property.SetValue(target, value);
            }
            return target;
        }

        // the sensitivity a service keeps for the given one: the three iCalendar classes
        protected FTSensitivity GetDifferentSensitivity(FTSensitivity value)
        {
            // Normal maps to Public and Personal to Private. Unknown takes the class that
            // NameClass.TryParse finds in its text, else Public. Every other code passes through.
            switch ((ClassType)value.Value)
            {
                case ClassType.Normal:
                    return FTSensitivity.Public;
                case ClassType.Personal:
                    return FTSensitivity.Private;
                case ClassType.Unknown:
                    return NameClass.TryParse(value.ValueAsText, true, out var name) ? name : FTSensitivity.Public;
                default:
                    return value;
            }
        }

        private IEnumerable<PropertyInfo> FieldProperties(SyncItem other)
        {
            return GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Where(x => typeof(SyncField).IsAssignableFrom(x.PropertyType) && x.DeclaringType.IsInstanceOfType(other));
        }
    }

    public static class SyncItemPropertyExtensions
    {
        // Keeps in target the value of source the current item could not hold: it has no value, or the converted form of the source value.
        public static bool TryAddProperty<TItem, TValue>(this TItem target, Func<TItem, SyncField<TValue>> selector, TItem source, TItem current,
            Func<TValue, TValue> convert) where TItem : SyncItem
        {
            var sourceField = selector(source);
            var currentField = selector(current);
            // Nothing is kept when the source field is unset or null.
            if (!sourceField.FieldHasValue || sourceField.FieldValue == null)
            {
                return false;
            }
            // Skips when current already equals the source value, or holds something other than
            // convert(source). Example: source "Room 1" with convert trimming it to "Room" is kept
            // if current is "Room" or unset, and not if current is "Hall".
            if (currentField.FieldHasValue && (Equals(sourceField.FieldValue, currentField.FieldValue)
                || !Equals(convert(sourceField.FieldValue), currentField.FieldValue)))
            {
                return false;
            }
            // Writes only to target, the missing-data item; source and current stay unchanged.
            selector(target).FieldValue = sourceField.FieldValue;
            return true;
        }

        // Puts the kept value back into current while current still holds what the service makes of it; otherwise forgets it.
        public static bool TryGetValueOrRemoveProperty<TItem, TValue>(this TItem missingData, Func<TItem, SyncField<TValue>> selector, TItem current,
            Func<TValue, TValue> convert) where TItem : SyncItem
        {
            var missingField = selector(missingData);
            var currentField = selector(current);
            if (!missingField.FieldHasValue)
            {
                return false;
            }
            // Restores when current is unset or still equals convert(kept). Example: kept "Room 1"
            // with current "Room" makes current "Room 1". Current "Hall" clears the kept value and
            // returns false.
            if (missingField.FieldValue != null && (!currentField.FieldHasValue || Equals(convert(missingField.FieldValue), currentField.FieldValue)))
            {
                currentField.FieldValue = missingField.FieldValue;
                return true;
            }
            missingField.SetFieldHasNoValue();
            return false;
        }
    }
}
