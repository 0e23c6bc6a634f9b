// Stand-in for the DDay.iCal library (parsing and serializing), handing the work on to Ical.Net.
using System.IO;
using System.Linq;
using System.Text;
using DDay.iCal.Serialization;
using NC = Ical.Net.CalendarComponents;
using NS = Ical.Net.Serialization;

namespace DDay.iCal
{
    public class iCalLexer
    {
        internal readonly TextReader Reader;

        public iCalLexer(TextReader reader)
        {
            Reader = reader;
        }
    }

    // Parses one component text (e.g. a VTIMEZONE); every component of it is built by the factory given.
    public class iCalParser
    {
        private readonly iCalLexer lexer;

        public iCalParser(iCalLexer lexer)
        {
            this.lexer = lexer;
        }

        public ICalendarComponent component(ISerializationContext ctx, ISerializerFactory sf, ICalendarComponentFactory cf, ICalendarObject o)
        {
            var parsed = NS.SimpleDeserializer.Default.Deserialize(lexer.Reader).FirstOrDefault();
            return parsed == null ? null : Build(parsed, cf);
        }

        private static ICalendarComponent Build(NC.ICalendarComponent source, ICalendarComponentFactory cf)
        {
            var target = (CalendarComponent)cf.Build(source.Name, true);
            foreach (var property in source.Properties.ToList())
                target.Inner.Properties.Add(property);
            foreach (var child in source.Children.OfType<NC.ICalendarComponent>().ToList())
                target.Inner.Children.Add(((CalendarComponent)Build(child, cf)).Inner);
            return target;
        }
    }
}

namespace DDay.iCal.Serialization
{
    public interface ICalendarComponentFactory
    {
        ICalendarComponent Build(string objectName, bool uninitialized);
    }

    public interface ISerializationContext { }

    public interface ISerializerFactory { }

    public class SerializationContext : ISerializationContext
    {
        public static ISerializationContext Default { get; } = new SerializationContext();
    }
}

namespace DDay.iCal.Serialization.iCalendar
{
    public abstract class SerializerBase
    {
        public abstract string SerializeToString(object obj);
    }

    // Writes a component (a calendar with all it holds) as iCalendar text.
    public class ComponentSerializer : SerializerBase
    {
        public override string SerializeToString(object obj)
        {
            var component = ((CalendarComponent)obj).Inner;
            var context = new NS.SerializationContext();
            context.SetService(new TextSerializerFactory());
            return component is Ical.Net.Calendar calendar
                ? new NS.CalendarSerializer(context).SerializeToString(calendar)
                : new NS.ComponentSerializer(context).SerializeToString(component);
        }

        // DDay left backslashes in text to its callers (iCalendarSerializerEx doubles them); Ical.Net would escape them too.
        private class TextSerializerFactory : NS.SerializerFactory
        {
            public override NS.ISerializer Build(System.Type objectType, NS.SerializationContext ctx)
                => objectType == typeof(string) ? new TextSerializer(ctx) : base.Build(objectType, ctx);
        }

        private class TextSerializer : NS.DataTypes.StringSerializer
        {
            public TextSerializer(NS.SerializationContext ctx) : base(ctx) { }

            protected override string Escape(string value) => value?.Replace(";", "\\;").Replace(",", "\\,").Replace("\r\n", "\\n").Replace("\n", "\\n");
        }
    }

    public class iCalendarSerializer : ComponentSerializer
    {
        public iCalendarSerializer() { }

        public iCalendarSerializer(IICalendar iCal) { }

        // The calendars of the text, as an IICalendarCollection; throws on text that is not iCalendar.
        public object Deserialize(Stream stream, Encoding encoding)
        {
            using (var reader = new StreamReader(stream, encoding))
                return global::DDay.iCal.iCalendar.LoadFromStream(reader);
        }
    }
}
