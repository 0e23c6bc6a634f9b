using System.Collections.Generic;
using System.Linq;
using DDay.iCal;

namespace OBNELIX.Model.SyncItems.Extensions
{
    public static class FTEventExtensions
    {
        // a recurring master whose every occurrence is deleted
        public static bool IsGhost(this FTEvent item)
        {
            var pattern = item.Recurrence.FieldValue?.FirstOrDefault();
            if (!item.IsRecurringMaster || pattern == null || !item.DeletedOccurrences.HasValues || !pattern.Count.HasValue && !pattern.Until.HasValue)
            {
                return false;
            }
            return FTEvent.Occurrences(pattern, item.StartDateTime.FieldValue, item.StartTimeZone.FieldValue, item.IsAllDayEvent)
                .All(item.DeletedOccurrences.FieldValue.Contains);
        }

        // the alarms that remind the user (shown or sounded)
        public static IEnumerable<FTAlarm> GetActualReminders(this FTEvent item)
        {
            return item.Alarms.FieldValue?.Where(x => x.Action == AlarmAction.Display || x.Action == AlarmAction.Audio);
        }

        // the alarms, the one nearest to the start first
        public static List<FTAlarm> GetSortedReminders(this FTEvent item)
        {
            return item.Alarms.FieldValue?.OrderBy(x => x.Duration.Duration()).ToList();
        }
    }
}
