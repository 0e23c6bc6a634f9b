/*
 * Parses an RRULE string into typed properties and writes it back as text, so two patterns compare
 * by their normalised text. The constructor splits on ';' and '=', upper-cases names, FREQ and
 * BYDAY, and routes each part to a property. Unknown parts go to otherParts in their original
 * order. ToString rebuilds the text in a fixed order with the unknown parts last. FTEvent reads
 * Frequency, the BY* lists, WeekStart and HasUnexpandedParts to expand occurrences.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DDay.iCal;

namespace OBNELIX.Model.SyncItems
{
    // An RRULE value ("FREQ=WEEKLY;UNTIL=20240101T000000Z;BYDAY=MO"); parts it does not model are kept as they were.
    public class FTRecurrencePattern
    {
        private const string DateFormat = "yyyyMMdd";
        private const string DateTimeFormat = "yyyyMMdd'T'HHmmss";

        private readonly List<KeyValuePair<string, string>> otherParts = new List<KeyValuePair<string, string>>();
        private DateTime? until;

        public FTRecurrencePattern(string rrule)
        {
            // A leading "RRULE:" prefix is stripped whatever its case.
            var text = rrule.Trim();
            if (text.StartsWith("RRULE:", StringComparison.OrdinalIgnoreCase))
            {
                text = text.Substring(6);
            }
            foreach (var part in text.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var index = part.IndexOf('=');
                // A part without '=' gets an empty value; under an unknown name it lands in
                // otherParts and is written back as "NAME=".
                var name = (index < 0 ? part : part.Substring(0, index)).Trim().ToUpperInvariant();
                var value = index < 0 ? string.Empty : part.Substring(index + 1).Trim();
                switch (name)
                {
                    case "FREQ":
                        Frequency = value.ToUpperInvariant();
                        break;
                    case "INTERVAL":
                        // A non-numeric INTERVAL or COUNT makes int.Parse throw, so the whole
                        // constructor fails. A repeated scalar part overwrites the earlier value,
                        // while repeated list parts accumulate.
                        Interval = int.Parse(value, CultureInfo.InvariantCulture);
                        break;
                    case "COUNT":
                        Count = int.Parse(value, CultureInfo.InvariantCulture);
                        break;
                    case "UNTIL":
                        ParseUntil(value);
                        break;
                    case "BYDAY":
                        ByDay.AddRange(Values(value).Select(x => x.ToUpperInvariant()));
                        break;
                    case "BYMONTHDAY":
                        ByMonthDay.AddRange(Numbers(value));
                        break;
                    case "BYMONTH":
                        ByMonth.AddRange(Numbers(value));
                        break;
                    case "BYHOUR":
                        ByHour.AddRange(Numbers(value));
                        break;
                    case "BYMINUTE":
                        ByMinute.AddRange(Numbers(value));
                        break;
                    case "BYSECOND":
                        BySecond.AddRange(Numbers(value));
                        break;
                    default:
                        otherParts.Add(new KeyValuePair<string, string>(name, value));
                        break;
                }
            }
        }

        /// <summary>
        /// Parses the text that the library pattern's ToString produces.
        /// </summary>
        public FTRecurrencePattern(RecurrencePattern pattern)
            : this(pattern.ToString())
        {
        }

        // DAILY, WEEKLY, MONTHLY, YEARLY (or any other FREQ value, kept as written)
        public string Frequency { get; set; }

        /// <summary>
        /// The default of 1 is left out by ToString.
        /// </summary>
        public int Interval { get; set; } = 1;

        public int? Count { get; set; }

        // Kind Utc for a "Z" value; a date-only value is written back as a date while its time stays midnight
        public DateTime? Until
        {
            get { return until; }
            set
            {
                // Any assignment clears UntilIsDate, so a value set in code is written back with a
                // time part. ParseUntil sets the flag again after assigning.
                until = value;
                UntilIsDate = false;
            }
        }

        internal bool UntilIsDate { get; private set; }

        // day codes with an optional ordinal: "MO", "2TU", "-1FR"
        public List<string> ByDay { get; } = new List<string>();
        public List<int> ByMonthDay { get; } = new List<int>();
        public List<int> ByMonth { get; } = new List<int>();
        public List<int> ByHour { get; } = new List<int>();
        public List<int> ByMinute { get; } = new List<int>();
        public List<int> BySecond { get; } = new List<int>();

        /// <summary>
        /// The WKST value as written, not upper-cased; Monday when the part is absent.
        /// </summary>
        internal string WeekStart => otherParts.FirstOrDefault(x => x.Key == "WKST").Value ?? "MO";

        // BYSETPOS, BYYEARDAY, BYWEEKNO and the like are kept as written but not expanded
        internal bool HasUnexpandedParts => otherParts.Any(x => x.Key != "WKST");

        public override string ToString()
        {
            // A null Frequency still prints "FREQ=".
            var parts = new List<string> { "FREQ=" + Frequency };
            if (until.HasValue)
            {
                // Example: UNTIL=20240101T090000Z parses to a Utc value and prints back unchanged.
                // UNTIL=20240101 stays date-only as long as its time is midnight.
                parts.Add("UNTIL=" + (UntilIsDate && until.Value.TimeOfDay == TimeSpan.Zero
                    ? until.Value.ToString(DateFormat, CultureInfo.InvariantCulture)
                    : until.Value.ToString(DateTimeFormat, CultureInfo.InvariantCulture) + (until.Value.Kind == DateTimeKind.Utc ? "Z" : string.Empty)));
            }
            if (Count.HasValue)
            {
                parts.Add("COUNT=" + Count.Value.ToString(CultureInfo.InvariantCulture));
            }
            if (Interval != 1)
            {
                parts.Add("INTERVAL=" + Interval.ToString(CultureInfo.InvariantCulture));
            }
            AddList(parts, "BYSECOND", BySecond);
            AddList(parts, "BYMINUTE", ByMinute);
            AddList(parts, "BYHOUR", ByHour);
            AddList(parts, "BYDAY", ByDay);
            AddList(parts, "BYMONTHDAY", ByMonthDay);
            AddList(parts, "BYMONTH", ByMonth);
            parts.AddRange(otherParts.Select(x => x.Key + "=" + x.Value));
            return string.Join(";", parts);
        }

        /// <summary>
        /// Equality is textual: "FREQ=weekly;BYDAY=mo" equals "FREQ=WEEKLY;BYDAY=MO", but
        /// BYDAY=MO,TU differs from BYDAY=TU,MO because list order is kept.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is FTRecurrencePattern other && other.ToString() == ToString();
        }

        public override int GetHashCode()
        {
            return ToString().GetHashCode();
        }

        private void ParseUntil(string value)
        {
            // A trailing "Z" marks UTC. Eight remaining characters mean a date; otherwise the "T"
            // form is required and any other text throws FormatException.
            var isUtc = value.EndsWith("Z", StringComparison.OrdinalIgnoreCase);
            var text = isUtc ? value.Substring(0, value.Length - 1) : value;
            var isDate = text.Length == DateFormat.Length;
            var parsed = DateTime.ParseExact(text, isDate ? DateFormat : DateTimeFormat, CultureInfo.InvariantCulture);
            Until = DateTime.SpecifyKind(parsed, isUtc ? DateTimeKind.Utc : DateTimeKind.Unspecified);
            UntilIsDate = isDate;
        }

        private static IEnumerable<string> Values(string value)
        {
            return value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim());
        }

        private static IEnumerable<int> Numbers(string value)
        {
            return Values(value).Select(x => int.Parse(x, CultureInfo.InvariantCulture));
        }

        private static void AddList<T>(List<string> parts, string name, List<T> values)
        {
            if (values.Count > 0)
            {
                // Invariant formatting keeps numbers such as -1 the same in every culture.
                parts.Add(name + "=" + string.Join(",", values.Select(x => Convert.ToString(x, CultureInfo.InvariantCulture))));
            }
        }
    }
}
