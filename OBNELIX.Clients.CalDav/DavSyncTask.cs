/*
 * Turns a CalDAV VTODO, parsed with DDay.iCal, into a synchronized task. The full constructor maps
 * summary, notes, dates, recurrence, priority, the first alarm and status, and sets
 * IsWellConstructed only when every step succeeds. On failure it records the exception and logs
 * it. Subjects are limited to 100 characters. ExtractMissingData keeps source fields this side may
 * lack or have cut short, such as a full subject whose shortened form matches. ApplyMissingData
 * writes them back only where the shortened subjects still match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DDay.iCal;
using DDay.iCal.Serialization.iCalendar;
using OBNELIX.Clients.CalDav.Helpers;
using OBNELIX.Helper;
using OBNELIX.Logging;
using OBNELIX.Model.SyncItems;
using FT.Logging;

namespace OBNELIX.Clients.CalDav
{
    public class DavSyncTask : FTTask
    {
        public const int SubjectMaxLength = 100;

        /// <summary>
        /// Subjects longer than this are shortened by CorrectSubject.
        /// </summary>
        public override int SubjectLengthLimit => SubjectMaxLength;
        public override bool IsChangeDateTimeAlwaysCorrect => false;
        public DavSyncTask() { }

        public DavSyncTask(string fullItemAddress)
        {
            OriginalSystem = SyncSystem.CalDav;
            ProviderId = fullItemAddress;
        }

        public DavSyncTask(string fullItemAddress, FolderInfo folder, CalDavClient client) : this(fullItemAddress, client.GetTaskObject(fullItemAddress), folder, client) { }


        public DavSyncTask(string fullItemAddress, ITodo todo, FolderInfo folder, CalDavClient client, bool isDelete = false)
        {
            try
            {
                OriginalSystem = SyncSystem.CalDav;
                ProviderId = fullItemAddress;
                IsDeleted = isDelete;

                Folders = new List<FolderInfo>
                {
                    folder
                };

                if (todo == null) return;

                try
                {
                    UpdatedDate = todo.LastModified != null ? todo.LastModified.UTC : DateTime.MinValue;
                }
                catch (Exception)
                {
                    // Fallback when reading the UTC value throws: the stored value is converted to
                    // UTC instead.
                    UpdatedDate = todo.LastModified.Value.ToUniversalTime();
                }

                Subject.FieldValue = iCalendarStringHelper.VariablesToText(todo.Summary);
                Notes.FieldValue = string.IsNullOrEmpty(todo.Description)
                    ? null
                    : new FTNotes(iCalendarStringHelper.VariablesToText(todo.Description));
                PercentComplete.FieldValue = todo.PercentComplete;

                // Each recurrence rule is carried over through its string form.
                if (todo.RecurrenceRules.Count > 0)
                {
                    Recurrence.FieldValue = new List<FTRecurrencePattern>(todo.RecurrenceRules.Select(x => new FTRecurrencePattern(x.ToString())));
                }
                else
                {
                    Recurrence.FieldValue = null;
                }

                Tags = new Tags(ItemType.Task, folder);

                var dueDateTime = todo.Due;
                if(dueDateTime == null)
                {
                    // A missing due date is stored as DateTime.MinValue.
                    DueDate.FieldValue = FTDateTime.FromDate(DateTime.MinValue);
                } 
                else
                {
                    // A due value with a time keeps its date, time and UTC flag; a date-only value
                    // stays a date.
                    DueDate.FieldValue = dueDateTime.HasTime ?
                            FTDateTime.FromDateTime(dueDateTime.Date, dueDateTime.TimeOfDay, dueDateTime.UTC) :
                            FTDateTime.FromDate(dueDateTime.Date);
                }

                StartDate.FieldValue = Evaluator.GetDateTimeOrDefault(todo.Start?.UTC);
                CompletedDate.FieldValue = Evaluator.GetDateTimeOrDefault(todo.Completed?.UTC);
                // Priority 0 gives None, 1 to 4 High, exactly 5 Normal, and above 5 Low; e.g. 3
                // gives High and 7 gives Low.
                TaskImportance.FieldValue = todo.Priority == 0
                    ? Importance.None
                    : todo.Priority < 5
                        ? Importance.High
                        : todo.Priority > 5
                            ? Importance.Low
                            : Importance.Normal;

                Reminder.FieldValue = null;
                // Only the first alarm is looked at, and only a trigger with an absolute date and
                // time becomes a reminder.
                var alarm = todo.Alarms.FirstOrDefault();
                if (alarm?.Trigger != null && alarm.Trigger.DateTime != null)
                {
                    var reminder = new FTTaskAlarm
                    {
                        Date = alarm.Trigger.DateTime.HasDate && alarm.Trigger.DateTime.HasTime ? alarm.Trigger.DateTime.Value : DateTime.MinValue
                    };
                    if (reminder.Date != DateTime.MinValue)
                    {
                        Reminder.FieldValue = reminder;
                    }
                }

                // A completion date wins over the STATUS property. A status outside the four cases
                // below leaves Status unchanged.
                if (CompletedDate.FieldValue != null)
                {
                    Status.FieldValue = TaskStatus.Completed;
                }
                else
                {
                    switch (todo.Status)
                    {
                        case TodoStatus.Completed:
                            Status.FieldValue = TaskStatus.Completed;
                            break;
                        case TodoStatus.Cancelled:
                            Status.FieldValue = TaskStatus.Deferred;
                            break;
                        case TodoStatus.InProcess:
                            Status.FieldValue = TaskStatus.Started;
                            break;
                        case TodoStatus.NeedsAction:
                            Status.FieldValue = TaskStatus.NotStarted;
                            break;
                    }
                }
                
                // Reached only when every mapping step succeeded; any exception skips it and is
                // handled by the catch below.
                IsWellConstructed = true;
            }
            catch (Exception ex)
            {
                // The exception is kept on the item and logged, with the full item descriptor at
                // trace level.
                CreationException = ex;
                Log.ErrorException($"FAILED to CAST CalDav Task's data. ProviderId: {ProviderId ?? "NULL"}", ex, Logging.ExtraErrorsLogger.ExtraErrorInfoCreator.GetExtraErrorInfo(GetType().Name, ex, Logging.ExtraErrorsLogger.ExtraErrorKeyword.TaskCreation));
                Log.Trace(new AbstractLogMessageGenerator(() => GetDescriptor(FTLogLevel.Full)));
            }
        }
        
        public static string CorrectSubject(string originalSubject)
        {
            // Null and subjects of up to 100 characters are returned as they are.
            if (originalSubject == null || originalSubject.Length <= SubjectMaxLength)
                return originalSubject;
            // Cuts to 100 characters and trims trailing spaces, so a 120-character subject whose
            // 100th character is a space comes back shorter than 100.
            return originalSubject.Substring(0, SubjectMaxLength).TrimEnd(' ');
        }

        protected override bool ApplyMissingData(FTTask missingData)
        {
            if (missingData.StartDate.FieldHasValue)
                StartDate = missingData.StartDate;

            if (missingData.Categories.FieldHasValue)
                Categories = missingData.Categories;

            if (missingData.Companies.FieldHasValue)
                Companies = missingData.Companies;

            if (missingData.HoursTotal.FieldHasValue)
                HoursTotal = missingData.HoursTotal;

            if (missingData.HoursWorked.FieldHasValue)
                HoursWorked = missingData.HoursWorked;

            if (missingData.Mileage.FieldHasValue)
                Mileage = missingData.Mileage;

            // The full subject is restored only when its shortened form matches this subject,
            // ignoring case. Otherwise the missing subject is marked as having no value, so it is
            // not applied later.
            if (missingData.Subject.FieldHasValue)
            {
                var missingDataSubject = CorrectSubject(missingData.Subject.FieldValue);
                var subject = Subject.FieldHasValue ? Subject.FieldValue : null;
                if (missingDataSubject.Equals(subject, StringComparison.OrdinalIgnoreCase))
                {
                    Subject.FieldValue = missingData.Subject.FieldValue;
                }
                else
                {
                    missingData.Subject.SetFieldHasNoValue();
                }
            }

            // Sensitivity is applied or dropped by the shared helper, using
            // GetDifferentSensitivity.
            missingData.TryGetValueOrRemoveProperty(x => x.Sensitivity, this, GetDifferentSensitivity);

            return true;
        }

        protected override FTTask ExtractMissingData(FTTask sourceTask, MissingDataOptions options)
        {
            var isSomethingAdded = false;
            var missingDataCandidate = new FTTask();
            if (sourceTask.StartDate.FieldHasValue)
            {
                missingDataCandidate.StartDate = sourceTask.StartDate;
                isSomethingAdded = true;
            }
            if (sourceTask.Categories.FieldHasValue)
            {
                missingDataCandidate.Categories = sourceTask.Categories;
                isSomethingAdded = true;
            }

            if (sourceTask.HoursTotal.FieldHasValue)
            {
                missingDataCandidate.HoursTotal = sourceTask.HoursTotal;
                isSomethingAdded = true;
            }

            if (sourceTask.HoursWorked.FieldHasValue)
            {
                missingDataCandidate.HoursWorked = sourceTask.HoursWorked;
                isSomethingAdded = true;
            }
            if (sourceTask.Companies.FieldHasValue)
            {
                missingDataCandidate.Companies = sourceTask.Companies;
                isSomethingAdded = true;
            }
            if (sourceTask.Mileage.FieldHasValue)
            {
                missingDataCandidate.Mileage = sourceTask.Mileage;
                isSomethingAdded = true;
            }

            // The original subject is kept only when this item holds its shortened form and the
            // original is longer. E.g. a 130-character source subject whose first 100 characters
            // match this subject is stored.
            if (sourceTask.Subject.FieldHasValue && sourceTask.Subject.FieldValue != null)
            {
                var originalSubject = sourceTask.Subject.FieldValue;
                var sourceCorrectedSubject = CorrectSubject(sourceTask.Subject.FieldValue);
                var subject = Subject.FieldHasValue ? Subject.FieldValue : string.Empty;
                if (sourceCorrectedSubject.Equals(subject, StringComparison.OrdinalIgnoreCase) &&
                    originalSubject.Length > subject.Length)
                {
                    missingDataCandidate.Subject.FieldValue = originalSubject;
                    isSomethingAdded = true;
                }
            }

            isSomethingAdded |= missingDataCandidate.TryAddProperty(x => x.Sensitivity, sourceTask, this, GetDifferentSensitivity);

            // Null means the source has nothing this task lacks.
            return !isSomethingAdded ? null : missingDataCandidate;
        }

        protected override SyncItem CloneInternal()
        {
            // Copies this item's data into a new, empty DavSyncTask.
            return CopyTo(new DavSyncTask());
        }

        private string GetFullDescriptor() { return GetDescriptor(FTLogLevel.Full); }
    }
}
