// Stand-in for the DDay.iCal library (data types, properties, parameters), handing the work on to Ical.Net.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using N = Ical.Net;
using ND = Ical.Net.DataTypes;

namespace DDay.iCal
{
    public interface ICalendarParameterCollectionContainer
    {
        ICalendarParameterCollection Parameters { get; }
    }

    public interface ICalendarDataType : ICalendarParameterCollectionContainer { }
    public interface IEncodableDataType : ICalendarDataType { }

    public interface IDateTime
    {
        DateTime Value { get; set; }
        string TZID { get; set; }
        bool HasTime { get; set; }
        bool HasDate { get; }
        bool IsUniversalTime { get; }
        DateTime UTC { get; }
        DateTime Local { get; }
        DateTime Date { get; }
        TimeSpan TimeOfDay { get; }
        int Year { get; }
        int Day { get; }
        int Hour { get; }
        int Minute { get; }
        IDateTime Add(TimeSpan ts);
        IDateTime AddDays(int days);
    }

    // A DATE or DATE-TIME value: Value as written (Kind Utc when written with Z), TZID, and DATE when HasTime is false.
    // One read from a component writes its changes back to that component.
    public sealed class iCalDateTime : IDateTime
    {
        private DateTime value;
        private string tzId;
        private bool hasTime = true;
        internal Action<ND.CalDateTime> Store;

        public iCalDateTime(DateTime value) : this(value, null) { }

        public iCalDateTime(DateTime value, string tzId)
        {
            this.value = value;
            this.tzId = tzId;
        }

        internal static iCalDateTime From(ND.CalDateTime c, Action<ND.CalDateTime> store)
        {
            return c == null ? null : new iCalDateTime(DateTime.SpecifyKind(c.Value, c.IsUtc ? DateTimeKind.Utc : DateTimeKind.Unspecified), c.IsUtc ? null : c.TzId)
            {
                hasTime = c.HasTime,
                Store = store
            };
        }

        internal ND.CalDateTime ToCal() => ToCal(value, hasTime, tzId);

        internal static ND.CalDateTime ToCal(DateTime v, bool hasTime, string tzId)
        {
            var utc = hasTime && v.Kind == DateTimeKind.Utc;
            return new ND.CalDateTime(v.ToString(hasTime ? "yyyyMMdd'T'HHmmss" : "yyyyMMdd", CultureInfo.InvariantCulture) + (utc ? "Z" : ""), hasTime && !utc ? tzId : null);
        }

        private void Changed() => Store?.Invoke(ToCal());

        public DateTime Value { get => value; set { this.value = value; Changed(); } }
        public string TZID { get => tzId; set { tzId = value; Changed(); } }
        public bool HasTime { get => hasTime; set { hasTime = value; Changed(); } }
        /// <summary>
        /// Always true in this stub, unlike DDay.iCal, where HasDate can be set.
        /// </summary>
        public bool HasDate => true;
        public bool IsUniversalTime => value.Kind == DateTimeKind.Utc;
        public DateTime Local => UTC.ToLocalTime();
        public DateTime Date => value.Date;
        public TimeSpan TimeOfDay => value.TimeOfDay;
        public int Year => value.Year;
        public int Day => value.Day;
        public int Hour => value.Hour;
        public int Minute => value.Minute;

        // Through the TZID's zone (IANA or Windows id); a floating time, or an unknown zone, is taken as local time.
        public DateTime UTC
        {
            get
            {
                if (IsUniversalTime)
                    return value;
                var wall = DateTime.SpecifyKind(value, DateTimeKind.Unspecified);
                if (tzId != null && TimeZoneInfo.TryFindSystemTimeZoneById(tzId, out var zone))
                    return DateTime.SpecifyKind(wall - zone.GetUtcOffset(wall), DateTimeKind.Utc);
                return DateTime.SpecifyKind(value, DateTimeKind.Local).ToUniversalTime();
            }
        }

        public IDateTime Add(TimeSpan ts) => new iCalDateTime(value.Add(ts), tzId) { hasTime = hasTime };
        public IDateTime AddDays(int days) => Add(TimeSpan.FromDays(days));
        public override bool Equals(object obj) => obj is IDateTime other && other.UTC == UTC;
        public override int GetHashCode() => UTC.GetHashCode();
        public override string ToString() => value.ToString(CultureInfo.InvariantCulture) + (tzId == null ? "" : " " + tzId);
    }

    public interface IPeriod
    {
        IDateTime StartTime { get; }
    }

    public class Period : IPeriod
    {
        public Period(IDateTime start)
        {
            StartTime = start;
        }

        public IDateTime StartTime { get; }
    }

    public interface IPeriodList : IList<IPeriod> { }

    public class PeriodList : List<IPeriod>, IPeriodList
    {
        public PeriodList() { }
        internal PeriodList(IEnumerable<IPeriod> periods) : base(periods) { }
    }

    public interface IRecurrencePattern
    {
        DateTime Until { get; set; }
    }

    public class RecurrencePattern : IRecurrencePattern
    {
        internal readonly ND.RecurrencePattern Inner;

        public RecurrencePattern(string value) : this(new ND.RecurrencePattern(value)) { }
        internal RecurrencePattern(ND.RecurrencePattern inner) { Inner = inner; }

        public DateTime Until
        {
            get => Inner.Until == null ? DateTime.MinValue : iCalDateTime.From(Inner.Until, null).Value;
            set => Inner.Until = iCalDateTime.ToCal(value, true, null);
        }

        public override string ToString() => Inner.ToString();
    }

    public interface ITrigger
    {
        IDateTime DateTime { get; }
        TimeSpan? Duration { get; }
        bool IsRelative { get; }
    }

    public class Trigger : ITrigger
    {
        internal readonly ND.Trigger Inner;

        public Trigger(TimeSpan duration) : this(new ND.Trigger(ND.Duration.FromTimeSpanExact(duration))) { }
        internal Trigger(ND.Trigger inner) { Inner = inner; }

        public IDateTime DateTime => iCalDateTime.From(Inner.DateTime, null);
        public TimeSpan? Duration => Inner.Duration?.ToTimeSpanUnspecified();
        public bool IsRelative => Inner.IsRelative;
    }

    public interface IAttendee : IEncodableDataType
    {
        Uri Value { get; set; }
    }

    public class Attendee : IAttendee
    {
        internal readonly ND.Attendee Inner;

        public Attendee(string uri) : this(new ND.Attendee(uri)) { }
        internal Attendee(ND.Attendee inner) { Inner = inner; }

        public Uri Value { get => Inner.Value; set => Inner.Value = value; }
        public ICalendarParameterCollection Parameters => new ParameterList(Inner.Parameters);
    }

    public interface IOrganizer : IEncodableDataType
    {
        Uri Value { get; set; }
    }

    public class Organizer : IOrganizer
    {
        internal readonly ND.Organizer Inner;

        public Organizer(string uri) : this(new ND.Organizer(uri)) { }
        internal Organizer(ND.Organizer inner) { Inner = inner; }

        public Uri Value { get => Inner.Value; set => Inner.Value = value; }
        public ICalendarParameterCollection Parameters => new ParameterList(Inner.Parameters);
    }

    public interface IAttachment : IEncodableDataType
    {
        Uri Uri { get; }
        string FormatType { get; }
    }

    internal class Attachment : IAttachment
    {
        internal readonly ND.Attachment Inner;

        internal Attachment(ND.Attachment inner) { Inner = inner; }

        public Uri Uri => Inner.Uri;
        public string FormatType => Inner.FormatType;
        public ICalendarParameterCollection Parameters => new ParameterList(Inner.Parameters);
    }

    public interface ICalendarParameter
    {
        string Name { get; }
        string Value { get; }
    }

    public class CalendarParameter : ICalendarParameter
    {
        internal readonly N.CalendarParameter Inner;

        public CalendarParameter(string name, string value) : this(new N.CalendarParameter(name, value)) { }
        internal CalendarParameter(N.CalendarParameter inner) { Inner = inner; }

        public string Name => Inner.Name;
        public string Value => Inner.Value;
    }

    public interface ICalendarParameterCollection : IList<ICalendarParameter>
    {
        string Get(string name);
    }

    internal class ParameterList : SyncList<ICalendarParameter>, ICalendarParameterCollection
    {
        public ParameterList(N.IParameterCollection inner) : base(inner.Select(x => CalendarComponent.Facade(x, () => new CalendarParameter(x))), l =>
        {
            inner.Clear();
            foreach (var x in l)
                inner.Add(((CalendarParameter)x).Inner);
        })
        { }

        public string Get(string name) => this.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase))?.Value;
    }

    public interface ICalendarProperty : ICalendarParameterCollectionContainer
    {
        string Name { get; }
        object Value { get; }
    }

    public class CalendarProperty : ICalendarProperty
    {
        internal readonly N.ICalendarProperty Inner;

        public CalendarProperty(string name, object value) : this(new N.CalendarProperty(name, value)) { }
        internal CalendarProperty(N.ICalendarProperty inner) { Inner = inner; }

        public string Name => Inner.Name;
        public ICalendarParameterCollection Parameters => new ParameterList(Inner.Parameters);

        // RRULE reads as RecurrencePattern, date-times as iCalDateTime, text as string.
        public object Value => Inner.Value is ND.RecurrencePattern r ? CalendarComponent.Facade(r, () => new RecurrencePattern(r))
            : Inner.Value is ND.CalDateTime d ? iCalDateTime.From(d, null) : Inner.Value;
    }

    public interface ICalendarPropertyList : ICollection<ICalendarProperty>
    {
        ICalendarProperty this[string name] { get; }
        TType Get<TType>(string group);
        bool Remove(string group);
        void Clear(string group);
    }

    internal class PropertyList : ICalendarPropertyList
    {
        private readonly N.CalendarPropertyList inner;

        public PropertyList(N.CalendarPropertyList inner) { this.inner = inner; }

        public ICalendarProperty this[string name] => inner[name] == null ? null : new CalendarProperty(inner[name]);
        public TType Get<TType>(string group) => this[group]?.Value is TType value ? value : default;
        public bool Remove(string group) => inner.Remove(group);
        public void Clear(string group) => inner.Clear(group);
        public int Count => inner.Count;
        public bool IsReadOnly => false;

        public void Add(ICalendarProperty item)
        {
            if (item != null)
                inner.Add(((CalendarProperty)item).Inner);
        }

        public void Clear() => inner.Clear();
        public bool Contains(ICalendarProperty item) => inner.Contains(((CalendarProperty)item).Inner);
        public bool Remove(ICalendarProperty item) => inner.Remove(((CalendarProperty)item).Inner);
        public void CopyTo(ICalendarProperty[] array, int arrayIndex) => this.ToList().CopyTo(array, arrayIndex);
        public IEnumerator<ICalendarProperty> GetEnumerator() => inner.Select(x => (ICalendarProperty)new CalendarProperty(x)).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    // A list read from a component; every change is saved back to it.
    internal class SyncList<T> : Collection<T>, IUniqueComponentList<T>
    {
        private readonly Action<IList<T>> save;

        public SyncList(IEnumerable<T> items, Action<IList<T>> save) : base(items.ToList())
        {
            this.save = save;
        }

        protected override void InsertItem(int index, T item) { base.InsertItem(index, item); save(this); }
        protected override void SetItem(int index, T item) { base.SetItem(index, item); save(this); }
        protected override void RemoveItem(int index) { base.RemoveItem(index); save(this); }
        protected override void ClearItems() { base.ClearItems(); save(this); }
    }

    public static class ListExtensions
    {
        public static void AddRange<T>(this IList<T> list, IEnumerable<T> values)
        {
            foreach (var value in values)
                list.Add(value);
        }
    }

    // Enum members against iCalendar text: InProcess <-> IN-PROCESS.
    internal static class Enums
    {
        internal static T Parse<T>(string text) where T : struct => Enum.TryParse(text?.Replace("-", ""), true, out T value) ? value : default;
        internal static string Text(Enum value) => Regex.Replace(value.ToString(), "(?<=.)(?=[A-Z])", "-").ToUpperInvariant();
    }
}
