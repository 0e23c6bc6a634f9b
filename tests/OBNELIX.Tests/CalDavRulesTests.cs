/*
 * Tests, without the server, the text and XML helpers used by the CalDAV client: escaping
 * iCalendar text through its variables form, cutting a string of several calendars into SubString
 * tokens and joining the pieces back, FixCalendarsCollection's rewrite of time zone rules, a child
 * lookup in multistatus XML that tolerates several prefixes, and the error message checks of
 * DavRequestExecutionManager, reached through a small subclass.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using DDay.iCal;
using OBNELIX.Clients.CalDav.Helpers;
using Xunit;

namespace OBNELIX.Tests
{
    public class CalDavRulesTests
    {
        /// <summary>
        /// Berlin zone holding an older STANDARD rule on the first Sunday of October next to the
        /// later STANDARD and DAYLIGHT last-Sunday rules, so the tests can see which rules
        /// FixCalendarsCollection keeps and how it restarts them.
        /// </summary>
        private const string TimeZone = "BEGIN:VTIMEZONE\r\nTZID:Europe/Berlin\r\n"
            + "BEGIN:STANDARD\r\nDTSTART:19501001T030000\r\nRRULE:FREQ=YEARLY;BYMONTH=10;BYDAY=1SU\r\nTZOFFSETFROM:+0200\r\nTZOFFSETTO:+0100\r\nEND:STANDARD\r\n"
            + "BEGIN:STANDARD\r\nDTSTART:19701025T030000\r\nRRULE:FREQ=YEARLY;BYMONTH=10;BYDAY=-1SU\r\nTZOFFSETFROM:+0200\r\nTZOFFSETTO:+0100\r\nEND:STANDARD\r\n"
            + "BEGIN:DAYLIGHT\r\nDTSTART:19700329T020000\r\nRRULE:FREQ=YEARLY;BYMONTH=3;BYDAY=-1SU\r\nTZOFFSETFROM:+0100\r\nTZOFFSETTO:+0200\r\nEND:DAYLIGHT\r\n"
            + "END:VTIMEZONE\r\n";

        /// <summary>
        /// A calendar with one event on 26 March of the given year, 09:00 to 10:00 Berlin time,
        /// with an escaped comma in its SUMMARY. The time zone block is optional, and an empty
        /// string leaves it out.
        /// </summary>
        private static string Calendar(string timeZone, string year)
        {
            return "BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:-//test//EN\r\n" + timeZone
                + $"BEGIN:VEVENT\r\nUID:1\r\nDTSTAMP:20240101T000000Z\r\nDTSTART;TZID=Europe/Berlin:{year}0326T090000\r\nDTEND;TZID=Europe/Berlin:{year}0326T100000\r\nSUMMARY:a\\, b\r\nEND:VEVENT\r\n"
                + "END:VCALENDAR\r\n";
        }

        [Fact]
        public void EscapedTextRoundTrips()
        {
            // ics is the escaped form of text: comma, semicolon and newline get a backslash and a
            // literal backslash is doubled, so the two characters \n in text must stay two
            // characters and not become a newline.
            const string ics = "SUMMARY:a\\, b\\; c\\nd \\\\n C:\\\\x";
            const string text = "a, b; c\nd \\n C:\\x";
            Assert.Equal(ics, ("SUMMARY:" + text.TextToVariables()).VariablesToICal());
            // The {Just Comma} variable becomes an escaped comma even when it is folded across a
            // CRLF and a space.
            Assert.Equal("a\\,b", "a{Just\r\n Comma}b".VariablesToICal());
            // UnescapableTextToVariables protects the separators, so a CATEGORIES list keeps its
            // comma and semicolon unescaped.
            Assert.Equal("CATEGORIES:a,b;c", ("CATEGORIES:" + "a,b;c".UnescapableTextToVariables()).VariablesToICal());

            var calendar = new iCalendar();
            calendar.Events.Add(new Event { UID = "1", Summary = text.TextToVariables(), Start = new iCalDateTime(new DateTime(2024, 1, 1, 9, 0, 0), "Europe/Berlin") });
            // The summary goes through writing, FixCalendarsCollection(true) and parsing, and
            // VariablesToText must give back the original text.
            var read = iCalendar.LoadFromStream(new StringReader(new iCalendarSerializerEx().SerializeToString(calendar).FixCalendarsCollection(true)));
            Assert.Equal(text, read[0].Events[0].Summary.VariablesToText());
        }

        [Fact]
        public void TokenizedCalendarsPutTheTextBackTogether()
        {
            // Stray text before, between and after two calendars.
            var text = "X\r\n" + Calendar("", "2024") + "\r\n" + Calendar("", "2025") + "Y";
            var whole = new SubString(text);
            var calendars = whole.Tokenize(new[] { "BEGIN:VCALENDAR", "END:VCALENDAR" }).ToList();
            var gaps = SubString.GetComplement(whole, calendars).ToList();

            // The CRLF between the calendars ends up in the first token, so the gap between the
            // tokens is empty, while X and Y remain as the outer gaps.
            Assert.Equal(new[] { Calendar("", "2024") + "\r\n", Calendar("", "2025") }, calendars.Select(x => x.ToString()));
            Assert.Equal(new[] { "X\r\n", "", "Y" }, gaps.Select(x => x.ToString()));
            // Shuffle interleaves the gaps and the tokens, starting with a gap, and Shrink merges
            // the adjacent pieces into one SubString equal to the original text.
            Assert.Equal(text, Assert.Single(SubString.Shrink(SubString.Shuffle(gaps, calendars))).ToString());
            // Text with no BEGIN:VCALENDAR makes Tokenize throw a plain Exception once it is
            // enumerated.
            Assert.Throws<Exception>(() => new SubString("Y").Tokenize(new[] { "BEGIN:VCALENDAR", "END:VCALENDAR" }).ToList());
        }

        [Theory]
        [InlineData("2024", "DTSTART:20231025T030000|DTSTART:20230329T020000", "19501001|19701025|19700329")]
        [InlineData("1960", "DTSTART:19591001T030000|UNTIL=19701025T030000|DTSTART:19701025T030000|DTSTART:19700329T020000", "19501001")]
        public void TimeZoneRulesReachBackToTheEarliestEvent(string year, string present, string absent)
        {
            // The first calendar has no zone and the second has the Berlin block. For a 2024 event
            // the two later rules are expected to restart in 2023 on their own dates, and the
            // older rule is dropped. For a 1960 event the older rule restarts in 1959 and gains an
            // UNTIL at the start of the later STANDARD rule, while the later rules stay as they
            // were.
            var result = (Calendar("", year) + Calendar(TimeZone, year)).FixCalendarsCollection(false);

            Assert.All(present.Split('|'), x => Assert.Contains(x, result));
            Assert.All(absent.Split('|'), x => Assert.DoesNotContain(x, result));
            // Only the VTIMEZONE part changes: the first calendar and the event text after the
            // block come out unchanged, and the result still parses with one event in the second
            // calendar.
            Assert.EndsWith("END:VTIMEZONE\r\n" + Calendar("", year).Substring(Calendar("", year).IndexOf("BEGIN:VEVENT")), result);
            Assert.StartsWith(Calendar("", year) + "BEGIN:VCALENDAR", result);
            Assert.Single(iCalendar.LoadFromStream(new StringReader(result))[1].Events);
        }

        [Theory]
        [InlineData("<D:multistatus xmlns:D=\"DAV:\"><D:response><D:href>/a</D:href></D:response></D:multistatus>", "/a")]
        [InlineData("<multistatus xmlns=\"DAV:\"><response><href>/a</href></response></multistatus>", "/a")]
        [InlineData("<D:multistatus xmlns:D=\"DAV:\" xmlns:C=\"urn:ietf:params:xml:ns:caldav\"><D:response><C:href>/a</C:href></D:response></D:multistatus>", "/a")]
        [InlineData("<x:multistatus xmlns:x=\"DAV:\"><x:response><x:href>/a</x:href></x:response></x:multistatus>", null)]
        public void GetChildFindsElementsUnderTheUsualPrefixes(string xml, string expected)
        {
            var document = new XmlDocument();
            document.LoadXml(xml);
            // GetChild walks the names level by level and finds the elements with the prefix D,
            // with no prefix, and with the C prefix even though C is the CalDAV namespace; the
            // same elements under an x prefix bound to DAV: are not found, giving null.
            Assert.Equal(expected, document.DocumentElement.GetChild(new[] { "response", "href" })?.InnerText);
        }

        /// <summary>
        /// Subclass that exposes the protected message checks. Match joins, in a fixed order and
        /// separated by commas, the names of all checks that accept a message, so a message that
        /// two checks accept would show both.
        /// </summary>
        private class Rules : DavRequestExecutionManager
        {
            public Rules() : base("user", null)
            {
            }

            public string Match(string message)
            {
                var rules = new[] { IsServiceUnavailableError(message), IsSizeLimitError(message), IsIncompatibleError(message), Is403Error(message) };
                return string.Join(",", new[] { "503", "size", "incompatible", "403" }.Where((x, i) => rules[i]));
            }
        }

        /// <summary>
        /// Each message must hit exactly one check; the (500) Internal Server Error message is
        /// expected to be accepted by the service-unavailable check, which is named 503 here.
        /// </summary>
        [Theory]
        [InlineData("The remote server returned an error: (500) Internal Server Error.", "503")]
        [InlineData("Request length exceeded", "size")]
        [InlineData("The remote server returned an error: (412) Precondition Failed.", "incompatible")]
        [InlineData("The remote server returned an error: (403) Forbidden.", "403")]
        public void DavErrorRulesClassifyMessages(string message, string expected)
        {
            Assert.Equal(expected, new Rules().Match(message));
        }
    }
}
