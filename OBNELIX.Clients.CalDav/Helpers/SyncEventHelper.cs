/*
 * Converts between iCalendar CLASS strings and FTSensitivity, and from BusyStatus to iCalendar
 * transparency. ToClass and ToFTSensitivity form a round trip that AsInvertedSensitivity uses to
 * fold values onto the three CLASS names.
 */
using System;
using DDay.iCal;
using OBNELIX.Model.SyncItems;

namespace OBNELIX.Clients.CalDav.Helpers
{
    public static class SyncEventHelper
    {
        /// <summary>
        /// Matching ignores case. Any other string, null included, is passed on unchanged through
        /// FTSensitivity's conversion from string.
        /// </summary>
        public static FTSensitivity ToFTSensitivity(this string value)
        {
            switch (value?.ToLower())
            {
                case "public":
                    return FTSensitivity.Public;
                case "private":
                    return FTSensitivity.Private;
                case "confidential":
                    return FTSensitivity.Confidential;
                default:
                    return value;
            }
        }

        /// <summary>
        /// Personal maps to "private" and Normal to "public". Unknown returns its text when
        /// NameClass.TryParse accepts it; anything else yields defaultValue.
        /// </summary>
        public static string ToClass(this FTSensitivity obj, string defaultValue)
        {
            switch (obj.Value)
            {
                case (int)ClassType.Public:
                    return "public";
                case (int)ClassType.Private:
                    return "private";
                case (int)ClassType.Personal:
                    return "private";
                case (int)ClassType.Confidential:
                    return "confidential";
                case (int)ClassType.Normal:
                    return "public";
                case (int)ClassType.Unknown:
                    string name;

                    return NameClass.TryParse(obj.ValueAsText, true, out name) ? name : defaultValue;
                default:
                    return defaultValue;
            }
        }

        /// <summary>
        /// For example, Personal comes back as Private and Normal as Public.
        /// </summary>
        public static FTSensitivity AsInvertedSensitivity(this FTSensitivity obj, string defaultValue)
        {
            return obj.ToClass(defaultValue).ToFTSensitivity();
        }

        /// <summary>
        /// Only Free maps to Transparent; every other status is Opaque.
        /// </summary>
        public static TransparencyType ToTransparencyType(this BusyStatus status)
        {
            switch (status)
            {
                case BusyStatus.Free:
                    return TransparencyType.Transparent;
                default:
                    return TransparencyType.Opaque;
            }
        }
    }
}
