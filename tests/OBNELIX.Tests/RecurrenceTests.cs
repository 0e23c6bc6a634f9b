/*
 * Expands a weekly rule, ended either by UNTIL or by COUNT, for a Berlin event starting 08:00 UTC,
 * which is 09:00 CET. It also checks that the rule's text survives a round trip and that an
 * "RRULE:" prefix is dropped when the rule is parsed.
 */
using System;
using System.Linq;
using OBNELIX.Model.SyncItems;
using Xunit;

namespace OBNELIX.Tests
{
    public class RecurrenceTests
    {
        // Tuesday 26 March 2024 09:00 in Berlin; summer time starts on Sunday 31 March
        [Theory]
        [InlineData("RRULE:FREQ=WEEKLY;UNTIL=20240402T070000Z;BYDAY=TU,SU", "FREQ=WEEKLY;UNTIL=20240402T070000Z;BYDAY=TU,SU")]
        [InlineData("FREQ=WEEKLY;COUNT=3;BYDAY=TU,SU;WKST=MO", "FREQ=WEEKLY;COUNT=3;BYDAY=TU,SU;WKST=MO")]
        public void WeeklyRuleWithAnEndKeepsTheWallClockAcrossDst(string rrule, string written)
        {
            var pattern = new FTRecurrencePattern(rrule);
            var berlin = TimeZoneInfo.FindSystemTimeZoneById("Europe/Berlin");
            var start = new DateTime(2024, 3, 26, 8, 0, 0, DateTimeKind.Utc);

            var occurrences = FTEvent.Occurrences(pattern, start, berlin, false).ToList();

            // After the switch Berlin is UTC+2, so 09:00 local becomes 07:00 UTC; UNTIL equals the
            // third start and so includes it.
            Assert.Equal(new[] { start, new DateTime(2024, 3, 31, 7, 0, 0, DateTimeKind.Utc), new DateTime(2024, 4, 2, 7, 0, 0, DateTimeKind.Utc) }, occurrences);
            Assert.All(occurrences, x => Assert.Equal(DateTimeKind.Utc, x.Kind));
            Assert.Equal(written, pattern.ToString());
            Assert.Equal(pattern, new FTRecurrencePattern(written));
        }
    }
}
