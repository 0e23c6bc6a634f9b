/*
 * A task item for sync: its data sit in SyncField wrappers next to SyncItem's shared subject,
 * notes and recurrence fields, and it plugs into SyncItem's clone and missing-data steps. Cloning
 * copies properties onto a new FTTask. The missing-data hooks return null and false here, so
 * nothing is kept or reapplied unless a subclass overrides ExtractMissingData and
 * ApplyMissingData.
 */
using System;

namespace OBNELIX.Model.SyncItems
{
    public class FTTask : SyncItem
    {
        public override ItemType ItemType => ItemType.Task;

        public SyncField<int> PercentComplete { get; set; } = new SyncField<int>();
        public SyncField<FTDateTime> DueDate { get; set; } = new SyncField<FTDateTime>();
        public SyncField<DateTime?> StartDate { get; set; } = new SyncField<DateTime?>();
        public SyncField<DateTime?> CompletedDate { get; set; } = new SyncField<DateTime?>();
        public SyncField<Importance> TaskImportance { get; set; } = new SyncField<Importance>();
        public SyncField<FTTaskAlarm> Reminder { get; set; } = new SyncField<FTTaskAlarm>();
        public SyncField<TaskStatus> Status { get; set; } = new SyncField<TaskStatus>();
        public SyncField<string> Companies { get; set; } = new SyncField<string>();
        public SyncField<double> HoursTotal { get; set; } = new SyncField<double>();
        public SyncField<double> HoursWorked { get; set; } = new SyncField<double>();
        public SyncField<string> Mileage { get; set; } = new SyncField<string>();

        protected virtual FTTask ExtractMissingData(FTTask sourceTask, MissingDataOptions options)
        {
            return null;
        }

        protected virtual bool ApplyMissingData(FTTask missingData)
        {
            return false;
        }

        protected override SyncItem CloneInternal()
        {
            return CopyTo(new FTTask());
        }

        protected override SyncItem ExtractMissingDataFrom(SyncItem source, MissingDataOptions options)
        {
            return source is FTTask sourceTask ? ExtractMissingData(sourceTask, options) : null;
        }

        protected override bool ApplyMissingDataFrom(SyncItem missingData)
        {
            // Expects an FTTask, as the subclass's ExtractMissingData returns; any other SyncItem
            // makes the cast throw.
            return ApplyMissingData((FTTask)missingData);
        }
    }
}
