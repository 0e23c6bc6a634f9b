/*
 * Wraps each item value with a flag telling whether it was set, so "no value" differs from a
 * default or null value. SyncField is the untyped base that SyncItem uses for comparison and
 * cloning by reflection. SyncField<T> sets the flag on every assignment, even of null, and
 * SetFieldHasNoValue clears it. SyncListField adds list-aware cloning, and NotesField adds a
 * length-limited plain-text view.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace OBNELIX.Model.SyncItems
{
    public abstract class SyncField
    {
        public bool FieldHasValue { get; protected set; }

        internal abstract object Value { get; }

        public abstract void SetFieldHasNoValue();

        internal bool HasSameValue(SyncField other)
        {
            if (other == null || FieldHasValue != other.FieldHasValue)
            {
                return false;
            }
            if (!FieldHasValue)
            {
                return true;
            }
            // Lists compare element by element in order, because List<T> itself compares by
            // reference; strings skip this path and go straight to Equals.
            return Value is IEnumerable first && !(Value is string) && other.Value is IEnumerable second
                ? first.Cast<object>().SequenceEqual(second.Cast<object>())
                : Equals(Value, other.Value);
        }

        internal virtual SyncField CloneField()
        {
            // This is a shallow copy: reference values such as lists stay shared, which
            // SyncListField corrects.
            return (SyncField)MemberwiseClone();
        }
    }

    public class SyncField<T> : SyncField
    {
        private T fieldValue;

        public T FieldValue
        {
            get { return fieldValue; }
            set
            {
                fieldValue = value;
                FieldHasValue = true;
            }
        }

        internal override object Value => fieldValue;

        public override void SetFieldHasNoValue()
        {
            fieldValue = default(T);
            FieldHasValue = false;
        }

        public override string ToString()
        {
            return FieldHasValue ? fieldValue?.ToString() : string.Empty;
        }
    }

    public class SyncListField<T> : SyncField<List<T>>
    {
        public bool HasValues => FieldValue != null && FieldValue.Count > 0;

        internal override SyncField CloneField()
        {
            var clone = (SyncListField<T>)base.CloneField();
            if (FieldValue != null)
            {
                // The clone gets its own list, so adding to or removing from it leaves the
                // original alone; the elements themselves are shared.
                clone.FieldValue = new List<T>(FieldValue);
            }
            return clone;
        }
    }

    public class NotesField : SyncField<FTNotes>
    {
        public string AsPlainTextMax(int maxLength, out bool missedSomeData)
        {
            var text = FieldValue?.AsPlainText;
            // Example: a 12-character text with maxLength 10 returns the first 10 characters and
            // sets missedSomeData. Null notes return null with the flag false.
            missedSomeData = text != null && text.Length > maxLength;
            return missedSomeData ? text.Substring(0, maxLength) : text;
        }
    }
}
