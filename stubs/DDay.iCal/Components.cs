// Stand-in for the DDay.iCal library (components), handing the work on to Ical.Net.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using N = Ical.Net;
using NC = Ical.Net.CalendarComponents;
using ND = Ical.Net.DataTypes;

#pragma warning disable CS0618 // RecurrenceRules: DDay keeps a list of RRULEs

namespace DDay.iCal
{
    public enum AlarmAction { Audio, Display, Email }
    public enum EventStatus { Tentative, Confirmed, Cancelled }
    public enum TodoStatus { NeedsAction, Completed, InProcess, Cancelled }
    public enum TransparencyType { Opaque, Transparent }

    public interface ICalendarObject
    {
        string Name { get; }
        ICalendarObjectList<ICalendarObject> Children { get; }
    }

    public interface ICalendarPropertyListContainer
    {
        ICalendarPropertyList Properties { get; }
    }

    public interface ICalendarComponent : ICalendarObject, ICalendarPropertyListContainer { }

    public interface ICalendarObjectList<TType> : ICollection<TType>
    {
        TType this[int index] { get; }
    }

    public interface IUniqueComponentList<TComponentType> : ICalendarObjectList<TComponentType> { }

    public interface IAlarmContainer
    {
        ICalendarObjectList<IAlarm> Alarms { get; }
    }

    public interface IRecurrable
    {
        IDateTime Start { get; set; }
        IList<IPeriodList> ExceptionDates { get; }
        IList<IRecurrencePattern> RecurrenceRules { get; }
        IDateTime RecurrenceID { get; set; }
    }

    public interface IUniqueComponent : ICalendarComponent
    {
        string UID { get; set; }
        IList<IAttendee> Attendees { get; }
        IOrganizer Organizer { get; set; }
    }

    public interface IRecurringComponent : IUniqueComponent, IRecurrable, IAlarmContainer
    {
        IList<IAttachment> Attachments { get; }
        string Class { get; set; }
        IDateTime Created { get; set; }
        string Description { get; set; }
        IDateTime LastModified { get; set; }
        int Priority { get; set; }
        int Sequence { get; set; }
        string Summary { get; set; }
    }

    public interface IEvent : IRecurringComponent
    {
        TimeSpan Duration { get; }
        IDateTime End { get; set; }
        bool IsAllDay { get; }
        string Location { get; set; }
        EventStatus Status { get; set; }
        TransparencyType Transparency { get; set; }
    }

    public interface ITodo : IRecurringComponent
    {
        IDateTime Completed { get; set; }
        IDateTime Due { get; set; }
        int PercentComplete { get; set; }
        TodoStatus Status { get; set; }
    }

    public interface IAlarm : ICalendarComponent
    {
        AlarmAction Action { get; set; }
        ITrigger Trigger { get; set; }
        string Description { get; set; }
    }

    public interface ITimeZone : ICalendarComponent
    {
        string TZID { get; }
    }

    public interface IICalendar : ICalendarComponent
    {
        IUniqueComponentList<IEvent> Events { get; }
        ICalendarObjectList<ITimeZone> TimeZones { get; }
        IUniqueComponentList<ITodo> Todos { get; }
    }

    public interface IICalendarCollection : IList<IICalendar> { }

    internal class CalendarCollection : List<IICalendar>, IICalendarCollection { }

    // One facade object per Ical.Net object (for a component, the one a factory built), so that lists find their items again.
    public class CalendarComponent : ICalendarComponent
    {
        private static readonly ConditionalWeakTable<object, object> facades = new ConditionalWeakTable<object, object>();
        internal readonly NC.CalendarComponent Inner;

        public CalendarComponent() : this(new NC.CalendarComponent()) { }

        internal CalendarComponent(NC.CalendarComponent inner)
        {
            Inner = inner;
            facades.AddOrUpdate(inner, this);
        }

        internal static T Facade<T>(object inner, Func<T> create) where T : class => inner == null ? null : (T)facades.GetValue(inner, _ => create());

        internal static CalendarComponent Wrap(N.ICalendarObject o)
        {
            return Facade<CalendarComponent>(o, () =>
            {
                switch (o)
                {
                    case N.Calendar x: return new iCalendar(x);
                    case NC.CalendarEvent x: return new Event(x);
                    case NC.Todo x: return new Todo(x);
                    case NC.Alarm x: return new Alarm(x);
                    case NC.VTimeZone x: return new iCalTimeZone(x);
                    case N.VTimeZoneInfo x: return new iCalTimeZoneInfo(x);
                    default: return new CalendarComponent((NC.CalendarComponent)o);
                }
            });
        }

        public virtual string Name { get => Inner.Name; set => Inner.Name = value; }
        public ICalendarPropertyList Properties => new PropertyList(Inner.Properties);
        public ICalendarObjectList<ICalendarObject> Children => Kids<ICalendarObject>(null);

        // Sub-components of one kind (all when name is null); changes to the list are written back.
        internal SyncList<T> Kids<T>(string name)
        {
            return new SyncList<T>(Inner.Children.Where(x => name == null || string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)).Select(x => (T)(object)Wrap(x)), l =>
            {
                if (name == null)
                    Inner.Children.Clear();
                else
                    Inner.Children.Clear(name);
                foreach (var x in l)
                    Inner.Children.Add(((CalendarComponent)(object)x).Inner);
            });
        }

        // Through Ical.Net's live list (its setter would add parameters of its own, e.g. RSVP=FALSE).
        internal static void Refill<TI>(IList<TI> target, IEnumerable<TI> items)
        {
            var copy = items.ToList();
            target.Clear();
            foreach (var x in copy)
                target.Add(x);
        }

        internal static IDateTime D(ND.CalDateTime value, Action<ND.CalDateTime> store) => iCalDateTime.From(value, store);

        internal static void D(IDateTime value, Action<ND.CalDateTime> store)
        {
            var d = (iCalDateTime)value;
            if (d != null)
                d.Store = store;
            store(d?.ToCal());
        }
    }

    public abstract class RecurringComponent : CalendarComponent, IRecurringComponent
    {
        private NC.RecurringComponent R => (NC.RecurringComponent)Inner;

        internal RecurringComponent(NC.RecurringComponent inner) : base(inner) { }

        public string UID { get => R.Uid; set => R.Uid = value; }
        public string Summary { get => R.Summary; set => R.Summary = value; }
        public string Description { get => R.Description; set => R.Description = value; }
        public string Class { get => R.Class; set => R.Class = value; }
        public int Priority { get => R.Priority; set => R.Priority = value; }
        public int Sequence { get => R.Sequence; set => R.Sequence = value; }
        public IDateTime Created { get => D(R.Created, v => R.Created = v); set => D(value, v => R.Created = v); }
        public IDateTime LastModified { get => D(R.LastModified, v => R.LastModified = v); set => D(value, v => R.LastModified = v); }
        public IDateTime Start { get => D(R.DtStart, v => R.DtStart = v); set => D(value, v => R.DtStart = v); }
        public IDateTime RecurrenceID
        {
            get => D(R.RecurrenceIdentifier?.StartTime, v => R.RecurrenceIdentifier = v == null ? null : new ND.RecurrenceIdentifier(v, null));
            set => D(value, v => R.RecurrenceIdentifier = v == null ? null : new ND.RecurrenceIdentifier(v, null));
        }

        public IOrganizer Organizer
        {
            get => Facade(R.Organizer, () => new Organizer(R.Organizer));
            set => R.Organizer = ((Organizer)value)?.Inner;
        }

        public IList<IAttendee> Attendees => new SyncList<IAttendee>(R.Attendees.Select(x => Facade(x, () => new Attendee(x))), l => Refill(R.Attendees, l.Select(x => ((Attendee)x).Inner)));
        public IList<IAttachment> Attachments => new SyncList<IAttachment>(R.Attachments.Select(x => Facade(x, () => new Attachment(x))), l => Refill(R.Attachments, l.Select(x => ((Attachment)x).Inner)));
        public IList<IRecurrencePattern> RecurrenceRules => new SyncList<IRecurrencePattern>(R.RecurrenceRules.Select(x => Facade(x, () => new RecurrencePattern(x))), l => Refill(R.RecurrenceRules, l.Select(x => ((RecurrencePattern)x).Inner)));
        public ICalendarObjectList<IAlarm> Alarms => Kids<IAlarm>("VALARM");

        // All EXDATE values are read as one period list; writing replaces them all.
        public IList<IPeriodList> ExceptionDates
        {
            get
            {
                var dates = R.ExceptionDates.GetAllDates().Select(x => (IPeriod)new Period(iCalDateTime.From(x, null))).ToList();
                return new SyncList<IPeriodList>(dates.Count == 0 ? new IPeriodList[0] : new[] { new PeriodList(dates) }, l =>
                {
                    // Writing replaces every EXDATE with the start times of all periods. DDay.iCal
                    // keeps one period list per EXDATE property, whereas here several written
                    // lists read back as one.
                    R.ExceptionDates.Clear();
                    R.ExceptionDates.AddRange(l.SelectMany(x => x).Select(x => ((iCalDateTime)x.StartTime).ToCal()));
                });
            }
        }
    }

    public class Event : RecurringComponent, IEvent
    {
        private NC.CalendarEvent E => (NC.CalendarEvent)Inner;

        public Event() : this(new NC.CalendarEvent()) { }
        internal Event(NC.CalendarEvent inner) : base(inner) { }

        public string Location { get => E.Location; set => E.Location = value; }
        public bool IsAllDay => E.DtStart != null && !E.DtStart.HasTime;
        public EventStatus Status { get => Enums.Parse<EventStatus>(E.Status); set => E.Status = Enums.Text(value); }
        public TransparencyType Transparency { get => Enums.Parse<TransparencyType>(E.Transparency); set => E.Transparency = Enums.Text(value); }

        // DTEND, or DTSTART + DURATION when only the duration is given.
        public IDateTime End
        {
            get => E.DtEnd != null || E.Duration == null || Start == null ? D(E.DtEnd, v => E.DtEnd = v) : Start.Add(Duration);
            set
            {
                if (value != null && E.Duration != null)
                    E.Duration = null;
                D(value, v => E.DtEnd = v);
            }
        }

        public TimeSpan Duration
        {
            get
            {
                if (E.Duration != null)
                    return E.Duration.Value.ToTimeSpanUnspecified();
                IDateTime start = Start, end = End;
                if (start == null || end == null)
                    return TimeSpan.Zero;
                return start.TZID == end.TZID && start.IsUniversalTime == end.IsUniversalTime ? end.Value - start.Value : end.UTC - start.UTC;
            }
        }
    }

    public class Todo : RecurringComponent, ITodo
    {
        private NC.Todo T => (NC.Todo)Inner;

        public Todo() : this(new NC.Todo()) { }
        internal Todo(NC.Todo inner) : base(inner) { }

        public IDateTime Due { get => D(T.Due, v => T.Due = v); set => D(value, v => T.Due = v); }
        public IDateTime Completed { get => D(T.Completed, v => T.Completed = v); set => D(value, v => T.Completed = v); }
        public int PercentComplete { get => T.PercentComplete; set => T.PercentComplete = value; }
        public TodoStatus Status { get => Enums.Parse<TodoStatus>(T.Status); set => T.Status = Enums.Text(value); }
    }

    public class Alarm : CalendarComponent, IAlarm
    {
        private NC.Alarm A => (NC.Alarm)Inner;

        public Alarm() : this(new NC.Alarm()) { }
        internal Alarm(NC.Alarm inner) : base(inner) { }

        public AlarmAction Action { get => Enums.Parse<AlarmAction>(A.Action); set => A.Action = Enums.Text(value); }
        public string Description { get => A.Description; set => A.Description = value; }

        public ITrigger Trigger
        {
            get => Facade(A.Trigger, () => new Trigger(A.Trigger));
            set => A.Trigger = ((Trigger)value)?.Inner;
        }
    }

    public class iCalTimeZone : CalendarComponent, ITimeZone
    {
        public iCalTimeZone() : this(new NC.VTimeZone()) { }
        internal iCalTimeZone(NC.VTimeZone inner) : base(inner) { }

        public string TZID { get => ((NC.VTimeZone)Inner).TzId; set => ((NC.VTimeZone)Inner).TzId = value; }
    }

    // STANDARD or DAYLIGHT part of a VTIMEZONE.
    public class iCalTimeZoneInfo : CalendarComponent
    {
        private N.VTimeZoneInfo I => (N.VTimeZoneInfo)Inner;

        public iCalTimeZoneInfo(string name) : this(new N.VTimeZoneInfo(name)) { }
        internal iCalTimeZoneInfo(N.VTimeZoneInfo inner) : base(inner) { }

        public virtual IDateTime Start { get => D(I.DtStart, v => I.DtStart = v); set => D(value, v => I.DtStart = v); }
        public virtual IList<IRecurrencePattern> RecurrenceRules => new SyncList<IRecurrencePattern>(I.RecurrenceRules.Select(x => Facade(x, () => new RecurrencePattern(x))), l => Refill(I.RecurrenceRules, l.Select(x => ((RecurrencePattern)x).Inner)));
    }

    public class iCalendar : CalendarComponent, IICalendar
    {
        private N.Calendar C => (N.Calendar)Inner;

        public iCalendar() : this(new N.Calendar()) { }
        internal iCalendar(N.Calendar inner) : base(inner) { }

        // Throws (System.Runtime.Serialization.SerializationException) on text that is not iCalendar.
        public static IICalendarCollection LoadFromStream(TextReader tr)
        {
            var result = new CalendarCollection();
            result.AddRange(N.CalendarCollection.Load(tr).Select(x => (IICalendar)Wrap(x)));
            return result;
        }

        public IUniqueComponentList<IEvent> Events => Kids<IEvent>("VEVENT");
        public IUniqueComponentList<ITodo> Todos => Kids<ITodo>("VTODO");
        public ICalendarObjectList<ITimeZone> TimeZones => Kids<ITimeZone>("VTIMEZONE");

        // A VTIMEZONE must hold STANDARD/DAYLIGHT rules: one given by TZID alone gets those of the known zone.
        public ITimeZone AddTimeZone(ITimeZone tz)
        {
            var zone = (NC.VTimeZone)((iCalTimeZone)tz).Inner;
            // DDay.iCal adds the given zone as it is; this stub also fills in STANDARD/DAYLIGHT
            // parts for a zone that Ical.Net's resolver knows.
            if (zone.TimeZoneInfos.Count == 0 && N.DefaultTimeZoneResolver.GetZone(zone.TzId) != null)
            {
                foreach (var info in NC.VTimeZone.FromDateTimeZone(zone.TzId, new DateTime(1970, 1, 1), false).TimeZoneInfos.ToList())
                    zone.Children.Add(info);
            }
            C.AddTimeZone(zone);
            return tz;
        }

        public T Create<T>() where T : ICalendarComponent
        {
            var component = Activator.CreateInstance<T>();
            Inner.Children.Add(((CalendarComponent)(object)component).Inner);
            return component;
        }
    }
}
