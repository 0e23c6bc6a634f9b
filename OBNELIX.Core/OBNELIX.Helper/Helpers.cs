/*
 * Small helpers for converting between Windows and IANA time zone ids, treating MinValue dates as
 * absent, splitting strings and formatting ISO 8601 text. Time zone lookups report failure through
 * an out exception or a fallback value rather than by throwing.
 */
using System;
using System.Globalization;

namespace OBNELIX.Helper
{
    /// <summary>
    /// Has no members, so only its default value 0 exists.
    /// </summary>
    public enum LoggerProfilerType
    {
    }

    public static class TimeZoneConverter
    {
        /// <summary>
        /// Lookup errors are returned in conversionException together with a null result; on
        /// success it is null.
        /// </summary>
        public static TimeZoneInfo OlsonTimeZoneToTimeZoneInfo(string olsonTzId, out Exception conversionException)
        {
            conversionException = null;
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById(olsonTzId);
            }
            catch (Exception ex)
            {
                conversionException = ex;
                return null;
            }
        }

        // region: the territory for the Windows to IANA mapping ("" or null for the default one)
        public static string TimeZoneInfoToOlsonTimeZone(string windowsTzId, string region, string defaultValue)
        {
            // An id that already is IANA is returned unchanged; otherwise a Windows id is mapped,
            // and a null, empty or unmappable id gives defaultValue.
            if (IsOlsonTimeZone(windowsTzId))
            {
                return windowsTzId;
            }
            return !string.IsNullOrEmpty(windowsTzId) && TimeZoneInfo.TryConvertWindowsIdToIanaId(windowsTzId, string.IsNullOrEmpty(region) ? null : region, out var ianaId)
                ? ianaId
                : defaultValue;
        }

        public static bool IsOlsonTimeZone(string tzId)
        {
            // True only for a non-empty id that the runtime can map from IANA to Windows.
            return !string.IsNullOrEmpty(tzId) && TimeZoneInfo.TryConvertIanaIdToWindowsId(tzId, out _);
        }
    }

    public static class Evaluator
    {
        public static DateTime? GetDateTimeOrDefault(DateTime? value)
        {
            // DateTime.MinValue counts as no value, as does null.
            return value.HasValue && value.Value != DateTime.MinValue ? value : null;
        }
    }

    public static class StringExtentions
    {
        public static string[] SplitToElements(this string value, char separator)
        {
            // Empty pieces are dropped: "a,,b" split on ',' gives "a" and "b".
            return value.Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries);
        }
    }

    public static class DateTimeExtensions
    {
        // extended: "yyyy-MM-ddTHH:mm:ss", otherwise the basic form "yyyyMMddTHHmmss"; "Z" is added for UTC
        public static string ToIso8601String(this DateTime value, bool extended)
        {
            return value.ToString(extended ? "yyyy-MM-dd'T'HH:mm:ss" : "yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture)
                + (value.Kind == DateTimeKind.Utc ? "Z" : string.Empty);
        }

        public static DateTime SetKindToUtc(this DateTime value)
        {
            // Only relabels the kind; the clock value is not converted.
            return DateTime.SpecifyKind(value, DateTimeKind.Utc);
        }
    }
}
