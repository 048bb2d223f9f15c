/*
 * Builds in-memory EWS Task and Appointment objects from Aspose MAPI tasks and calendar items. It
 * copies fields one at a time and translates enums, importance, time zone and recurrence through
 * private mapping helpers. Each public converter checks its input, creates the EWS object bound to
 * the given ExchangeService and returns it without saving it. Null comes back when the input is
 * null or when an exception escapes the main body, after a log line if a logger was passed. A
 * failed category, company, attendee or attachment is logged and skipped, and a failed recurrence
 * leaves the item without one. Both recurrence converters pick a builder from a dictionary keyed
 * by pattern type and then apply the end rule; the class keeps no state, and every lookup table is
 * created inside the call that uses it.
 */
using System;
using System.Collections.Generic;
using Aspose.Email.Mapi;
using CommonAPI;
using Microsoft.Exchange.WebServices.Data;
using Recurrence = Microsoft.Exchange.WebServices.Data.Recurrence;
using MapiSensitivity = Aspose.Email.Storage.Pst.MapiSensitivity;

namespace MOCommunicator
{
    /// <summary>
    /// MapiToEwsConverter provides utility methods to convert Aspose MAPI task items
    /// (Aspose.Email.Mapi.MapiTask) into EWS Task objects ready for upload.
    ///
    /// Purpose:
    /// - Ensures safe, null-checked conversion of all task properties.
    /// - Logs warnings when source data cannot be represented in EWS.
    ///
    /// Usage:
    /// var ewsTask = MapiToEwsConverter.ConvertMapiTaskToEws(service, mapiTask, logger);
    /// </summary>
    public static class MapiToEwsConverter
    {
        /* ------------------------------------------------------------------------
         * 🔹 Task ↔ EWS Mapping
         * ------------------------------------------------------------------------
         * This method converts an Aspose.Email.Mapi.MapiTask into a native
         * Microsoft.Exchange.WebServices.Data.Task object.
         *
         * Every field is validated and logged to ensure clean conversion before
         * uploading to EWS mailboxes.
         * ------------------------------------------------------------------------ */
        public static Task ConvertMapiTaskToEws(ExchangeService service, MapiTask mapiTask, LogGenerator? logger)
        {
            // The outer catch turns any unexpected exception into a logged null return, so a
            // caller gets the same null whether the input was missing or the conversion failed
            // part way.
            try
            {
                if (mapiTask == null)
                {
                    logger?.WriteLog("ConvertMapiTaskToEws: mapiTask is null.");
                    return null;
                }
                var ewsTask = new Task(service);
                // A null, empty or whitespace-only subject becomes "No Subject", so the built task
                // always carries a non-blank title.
                ewsTask.Subject = string.IsNullOrWhiteSpace(mapiTask.Subject) == false
                    ? mapiTask.Subject
                    : "No Subject";
                // The body is always sent as plain text, and a null source body becomes an empty
                // string so Body is never assigned null.
                ewsTask.Body = new MessageBody(BodyType.Text, mapiTask.Body ?? string.Empty);
                // IsValidDate rejects MinValue, MaxValue, anything at or before 1970-01-01 00:00
                // and anything from 4500-01-01 on. A source start of 1900-01-01 therefore leaves
                // StartDate unassigned instead of copying a placeholder date.
                if (IsValidDate(mapiTask.StartDate)) ewsTask.StartDate = mapiTask.StartDate;
                if (IsValidDate(mapiTask.DueDate)) ewsTask.DueDate = mapiTask.DueDate;
                // Status is mapped before the percent logic because a Completed status overrides
                // the source percentage below.
                ewsTask.Status = ConvertStatus(mapiTask.Status);
                if (ewsTask.Status == Microsoft.Exchange.WebServices.Data.TaskStatus.Completed)
                {
                    // A completed task is forced to 100 percent whatever the source holds: a
                    // Complete task stored at 40 percent is built with 100. The completion date is
                    // copied only when it passes IsValidDate.
                    ewsTask.PercentComplete = 100.0;
                    if (IsValidDate(mapiTask.DateCompleted))
                        ewsTask.CompleteDate = mapiTask.DateCompleted;
                }
                else
                {
                    // Percentages outside 0 to 100, such as -1 or 150, are not copied, and
                    // PercentComplete stays unassigned on the EWS task.
                    if (mapiTask.PercentComplete >= 0 && mapiTask.PercentComplete <= 100)
                    {
                        ewsTask.PercentComplete = mapiTask.PercentComplete;
                    }
                }
                // PR_IMPORTANCE is read straight from the property collection. A value of 0 maps
                // to Low and 2 to High, and any other value, whether 1 or an unexpected 7, maps to
                // Normal.
                var importanceProp = mapiTask.Properties[MapiPropertyTag.PR_IMPORTANCE];
                if (importanceProp != null)
                {
                    int importanceVal = importanceProp.GetInt32();
                    switch (importanceVal)
                    {
                        case 0: ewsTask.Importance = Microsoft.Exchange.WebServices.Data.Importance.Low; break;
                        case 2: ewsTask.Importance = Microsoft.Exchange.WebServices.Data.Importance.High; break;
                        default: ewsTask.Importance = Microsoft.Exchange.WebServices.Data.Importance.Normal; break;
                    }
                }
                else
                {
                    // Default path — if PR_IMPORTANCE is not found at all, default to Normal
                    ewsTask.Importance = Microsoft.Exchange.WebServices.Data.Importance.Normal;
                }

                // Sensitivity (enum-based, not numeric)
                ewsTask.Sensitivity = ConvertSensitivity(mapiTask.Sensitivity);

                // Reminder
                ewsTask.IsReminderSet = mapiTask.ReminderSet;
                // ReminderDueBy needs both the flag and a valid time. A reminder flagged on with a
                // placeholder time keeps IsReminderSet true but gets no due time.
                if (mapiTask.ReminderSet && IsValidDate(mapiTask.ReminderTime))
                    ewsTask.ReminderDueBy = mapiTask.ReminderTime;

                // Categories
                if (mapiTask.Categories != null)
                {
                    foreach (var category in mapiTask.Categories)
                    {
                        // Each add has its own try, so one rejected category is logged and the
                        // remaining categories are still added; whitespace-only entries are
                        // skipped without a log line.
                        try
                        {
                            if (!string.IsNullOrWhiteSpace(category))
                                ewsTask.Categories.Add(category);
                        }
                        catch (Exception ex)
                        {
                            logger?.WriteLog($"ConvertMapiTaskToEws: Failed adding category '{category}'. Error={ex.Message}");
                        }
                    }
                }
                if (mapiTask.Companies != null)
                {
                    // Companies follow the same rule as categories: blank entries are skipped, and
                    // a failed add is logged without stopping the loop.
                    foreach (var company in mapiTask.Companies)
                    {
                        try
                        {
                            if (!string.IsNullOrWhiteSpace(company)) ewsTask.Companies.Add(company);
                        }
                        catch (Exception ex)
                        {
                            logger?.WriteLog($"ConvertMapiTaskToEws: Failed adding company '{company}'. Error={ex.Message}");
                        }
                    }
                }
                // Mileage and Billing
                if (!String.IsNullOrWhiteSpace(mapiTask.Mileage)) ewsTask.Mileage = mapiTask.Mileage;

                // As with mileage, billing text that is null or whitespace only is not copied, and
                // BillingInformation stays unassigned.
                if (!String.IsNullOrWhiteSpace(mapiTask.Billing)) ewsTask.BillingInformation = mapiTask.Billing;

                // Recurrence
                if (mapiTask.Recurrence != null)
                {
                    try
                    {
                        // A null result comes back for pattern types without a builder and for a
                        // pattern object of the wrong class. In either case Recurrence is left
                        // unassigned and the task is built as non-recurring.
                        Recurrence ewsRecurrence = ConvertTaskRecurrence(mapiTask);
                        if (ewsRecurrence != null) ewsTask.Recurrence = ewsRecurrence;
                    }
                    catch (Exception ex)
                    {
                        logger?.WriteLog($"ConvertMapiTaskToEws: Failed converting recurrence. Error={ex.Message}");
                    }
                }
                return ewsTask;
            }
            catch (Exception error)
            {
                // Reaching this point means the Task constructor or a property assignment threw,
                // and the partly built task is discarded.
                logger?.WriteLog($"[Error]: ConvertMapiTaskToEws failed: {error.Message}");
                return null;
            }
        }

        /* Converts a MAPI sensitivity enum into a native Microsoft.Exchange.WebServices.Data.Sensitivity enum for EWS tasks. */
        private static Microsoft.Exchange.WebServices.Data.Sensitivity ConvertSensitivity(MapiSensitivity sensitivity)
        {
            // Personal and Private map by name, and CompanyConfidential maps to Confidential. None
            // and any other value become Normal; MapSensitivity repeats this table for
            // appointments.
            switch (sensitivity)
            {
                case MapiSensitivity.Personal:
                    return Microsoft.Exchange.WebServices.Data.Sensitivity.Personal;
                case MapiSensitivity.Private:
                    return Microsoft.Exchange.WebServices.Data.Sensitivity.Private;
                case MapiSensitivity.CompanyConfidential:
                    return Microsoft.Exchange.WebServices.Data.Sensitivity.Confidential;
                case MapiSensitivity.None:
                default:
                    return Microsoft.Exchange.WebServices.Data.Sensitivity.Normal;
            }
        }

        /* Converts Aspose MAPI task status values into EWS task status values. */
        private static Microsoft.Exchange.WebServices.Data.TaskStatus ConvertStatus(MapiTaskStatus status)
        {
            // Each of the five MAPI statuses has a counterpart: Waiting becomes WaitingOnOthers
            // and Complete becomes Completed. Any other value falls back to NotStarted.
            switch (status)
            {
                case MapiTaskStatus.NotStarted: return Microsoft.Exchange.WebServices.Data.TaskStatus.NotStarted;
                case MapiTaskStatus.InProgress: return Microsoft.Exchange.WebServices.Data.TaskStatus.InProgress;
                case MapiTaskStatus.Complete: return Microsoft.Exchange.WebServices.Data.TaskStatus.Completed;
                case MapiTaskStatus.Waiting: return Microsoft.Exchange.WebServices.Data.TaskStatus.WaitingOnOthers;
                case MapiTaskStatus.Deferred: return Microsoft.Exchange.WebServices.Data.TaskStatus.Deferred;
                default: return Microsoft.Exchange.WebServices.Data.TaskStatus.NotStarted;
            }
        }

        /* Converts an Aspose MapiTask.Recurrence (MapiCalendarRecurrencePattern) into a native EWS Recurrence object. */
        private static Microsoft.Exchange.WebServices.Data.Recurrence? ConvertTaskRecurrence(MapiTask mapiTask)
        {
            try
            {
                // The null checks on the task and on its Recurrence let the method run without a
                // prior check by the caller; either being null means no recurrence.
                if (mapiTask?.Recurrence == null)
                {
                    return null;
                }
                var recurrence = mapiTask.Recurrence;
                // An unset start is replaced by the current UTC time (default(DateTime) is the
                // same value as MinValue). That fallback also fixes the month used by the yearly
                // builders below.
                var start = (recurrence.StartDate == DateTime.MinValue || recurrence.StartDate == default(DateTime))
                    ? DateTime.UtcNow
                    : recurrence.StartDate;

                // The builders are lambdas, so only the one matching PatternType runs. Each first
                // checks that the source object is the concrete pattern class its type implies,
                // and a mismatch returns null, which later becomes no recurrence rather than an
                // error.
                var patternFactory = new Dictionary<MapiCalendarRecurrencePatternType, Func<Microsoft.Exchange.WebServices.Data.Recurrence>>
                {
                    { MapiCalendarRecurrencePatternType.Day, () =>
                        {
                            if (recurrence is not MapiCalendarDailyRecurrencePattern daily)
                                return null;

                            // Period is passed unchanged as the EWS daily interval, so a Period of
                            // 3 means an occurrence every third day from start.
                            return new Microsoft.Exchange.WebServices.Data.Recurrence.DailyPattern(
                                start,
                                (int)daily.Period
                            );
                        }
                    },
                    { MapiCalendarRecurrencePatternType.Week, () =>
                        {
                            if (recurrence is not MapiCalendarWeeklyRecurrencePattern weekly)
                                return null;

                            // The EWS weekly pattern receives every day set in the source pattern.
                            var daysOfWeek = ConvertMapiDaysOfWeekToEws(weekly.DayOfWeek);
                            // Period becomes the EWS week interval unchanged, so a Period of 2
                            // repeats on the chosen days every other week.
                            return new Microsoft.Exchange.WebServices.Data.Recurrence.WeeklyPattern(
                                start,
                                (int)weekly.Period,
                                daysOfWeek
                            );
                        }
                    },
                    { MapiCalendarRecurrencePatternType.Month, () =>
                        {
                            if (recurrence is not MapiCalendarYearlyAndMonthlyRecurrencePattern monthly)
                                return null;

                            // The interval is in months and Day is the day of the month: Period 1
                            // and Day 15 repeat on the 15th of every month.
                            return new Microsoft.Exchange.WebServices.Data.Recurrence.MonthlyPattern(
                                start,
                                (int)monthly.Period,
                                (int)monthly.Day
                            );
                        }
                    },
                    { MapiCalendarRecurrencePatternType.MonthNth, () =>
                        {
                            // RelativeMonthlyPattern takes one weekday, so only the first day flag
                            // set is used. A Position of 2 becomes index 1, the second such
                            // weekday of the month.
                            if (recurrence is not MapiCalendarYearlyAndMonthlyRecurrencePattern monthly)
                                return null;

                            // MAPI counts the week of the month from 1 (5 is the last), EWS from 0.
                            return new Microsoft.Exchange.WebServices.Data.Recurrence.RelativeMonthlyPattern(
                                start,
                                (int)monthly.Period,
                                ConvertMapiDayOfWeekToEws(monthly.DayOfWeek),
                                (DayOfTheWeekIndex)((int)monthly.Position - 1)
                            );
                        }
                    },
                    { MapiCalendarRecurrencePatternType.HjMonth, () =>
                        {
                            if (recurrence is not MapiCalendarYearlyAndMonthlyRecurrencePattern yearly)
                                return null;

                            // The month comes from start, not from the source pattern, and the EWS
                            // Month enum counts January as 1, so a start in March gives March. No
                            // interval is passed.
                            var month = (Microsoft.Exchange.WebServices.Data.Month)start.Month;
                            return new Microsoft.Exchange.WebServices.Data.Recurrence.YearlyPattern(
                                start,
                                month,
                                (int)yearly.Day
                            );
                        }
                    },
                    { MapiCalendarRecurrencePatternType.HjMonthNth, () =>
                        {
                            if (recurrence is not MapiCalendarYearlyAndMonthlyRecurrencePattern yearly)
                                return null;

                            // HjMonthNth is built exactly like HjMonth, from the month of start
                            // and the source Day; the source position and weekday are not read.
                            var month = (Microsoft.Exchange.WebServices.Data.Month)start.Month;
                            return new Microsoft.Exchange.WebServices.Data.Recurrence.YearlyPattern(
                                start,
                                month,
                                (int)yearly.Day
                            );
                        }
                    }
                };

                // A pattern type that has no entry in the table yields null, which the caller
                // treats as no recurrence instead of an exception.
                if (!patternFactory.TryGetValue(recurrence.PatternType, out var createPattern))
                {
                    return null;
                }
                var ewsRecurrence = createPattern();
                if (ewsRecurrence == null)
                {
                    return null;
                }
                // The end rule is applied only once a pattern object exists, because EndDate and
                // NumberOfOccurrences are set on the built EWS recurrence.
                switch (recurrence.EndType)
                {
                    case MapiCalendarRecurrenceEndType.EndAfterDate:
                        // The end date must be set and later than 1970-01-01, the same lower bound
                        // IsValidDate uses. Otherwise the series is left without an end.
                        if (recurrence.EndDate != DateTime.MinValue && recurrence.EndDate > new DateTime(1970, 1, 1))
                        {
                            ewsRecurrence.EndDate = recurrence.EndDate;
                        }
                        break;

                    case MapiCalendarRecurrenceEndType.EndAfterNOccurrences:
                        // A zero count is treated as unset and leaves the series without an end; a
                        // count of 10 stops it after ten occurrences.
                        if (recurrence.OccurrenceCount != 0)
                        {
                            ewsRecurrence.NumberOfOccurrences = (int)recurrence.OccurrenceCount;
                        }
                        break;

                    case MapiCalendarRecurrenceEndType.NeverEnd:
                        // EWS assumes no end if neither EndDate nor NumberOfOccurrences are set
                        break;
                }

                // The recurrence is returned even when no end rule was applied, and in that case
                // it has no end.
                return ewsRecurrence;
            }
            catch (Exception ex)
            {
                // Any failure while building the recurrence goes to the caller, which logs it and
                // keeps the task without a recurrence.
                throw;
            }
        }


        /// <summary>
        /// Converts an Aspose MapiCalendar (.ics entry) into an EWS Appointment.
        /// </summary>
        public static Appointment ConvertToEwsAppointment(ExchangeService service, MapiCalendar mapi, LogGenerator logger)
        {
            // Unlike the task converter, this method copies start and end without date validation
            // and uses HTML when it is present. It also maps attendees, busy status, time zone and
            // attachments.
            try
            {
                if (mapi == null)
                {
                    logger?.WriteLog("MapiCalendar is null. Cannot convert to EWS Appointment.");
                    return null;
                }
                var appt = new Appointment(service);
                appt.Subject = string.IsNullOrWhiteSpace(mapi.Subject) ? "No Subject" : mapi.Subject;
                // HTML is used whenever BodyHtml is non-empty. Otherwise the plain Body is used,
                // and a null Body becomes an empty string.
                bool isHtml = !string.IsNullOrEmpty(mapi.BodyHtml);
                appt.Body = new MessageBody(isHtml ? BodyType.HTML : BodyType.Text, isHtml ? mapi.BodyHtml : mapi.Body ?? string.Empty);

                // Dates and timezone
                appt.Start = mapi.StartDate;
                appt.End = mapi.EndDate;
                // Both zones come from the same lookup of the start's time zone, so start and end
                // always share one zone. GetTimeZone falls back to UTC when no lookup succeeds.
                appt.StartTimeZone = GetTimeZone(mapi);
                appt.EndTimeZone = GetTimeZone(mapi);
                appt.IsAllDayEvent = mapi.IsAllDay;

                // Location
                appt.Location = mapi.Location ?? string.Empty;

                // Reminder
                if (mapi.ReminderSet)
                {
                    // IsReminderSet is only ever assigned true here, and a source without a
                    // reminder leaves it at the EWS default. A zero or negative ReminderDelta
                    // leaves ReminderMinutesBeforeStart unassigned.
                    appt.IsReminderSet = true;
                    if (mapi.ReminderDelta > 0)
                    {
                        appt.ReminderMinutesBeforeStart = mapi.ReminderDelta;
                    }
                }
                // Sensitivity and Importance
                appt.Sensitivity = MapSensitivity(mapi.Sensitivity);
                appt.Importance = MapImportance(mapi);
                // Categories
                if (mapi.Categories != null)
                {
                    // Categories use the same rule as for tasks: blank names are skipped, and a
                    // failed add is logged while the loop continues.
                    foreach (var cat in mapi.Categories)
                    {
                        try
                        {
                            if (!string.IsNullOrWhiteSpace(cat))
                                appt.Categories.Add(cat);
                        }
                        catch (Exception ex)
                        {
                            logger?.WriteLog($"ConvertToEwsAppointment: Failed adding category '{cat}': {ex.Message}");
                        }
                    }
                }
                appt.LegacyFreeBusyStatus = MapBusyStatus(mapi.BusyStatus);
                // Every unsendable recipient with an email address is added as a required
                // attendee, whatever its recipient type; recipients without an address are skipped
                // silently.
                if (mapi.Attendees?.AppointmentUnsendableRecipients != null)
                {
                    foreach (MapiRecipient recipient in mapi.Attendees.AppointmentUnsendableRecipients)
                    {
                        try
                        {
                            if (string.IsNullOrWhiteSpace(recipient.EmailAddress)) continue;
                            var attendee = new Attendee(recipient.EmailAddress) { Name = recipient.DisplayName };
                            appt.RequiredAttendees.Add(attendee);
                        }
                        catch (Exception ex)
                        {
                            logger?.WriteLog($"ConvertToEwsAppointment: Failed adding attendee: {ex.Message}");
                        }
                    }
                }
                if (mapi.Attendees?.AppointmentRecipients != null)
                {
                    foreach (MapiRecipient recipient in mapi.Attendees.AppointmentRecipients)
                    {
                        try
                        {
                            if (string.IsNullOrWhiteSpace(recipient.EmailAddress)) continue;
                            var attendee = new Attendee(recipient.EmailAddress) { Name = recipient.DisplayName };
                            // To recipients become required attendees and Cc recipients optional
                            // ones. Any other recipient type, such as Bcc, is not added and
                            // nothing is logged.
                            switch (recipient.RecipientType)
                            {
                                case MapiRecipientType.MAPI_TO:
                                    appt.RequiredAttendees.Add(attendee);
                                    break;
                                case MapiRecipientType.MAPI_CC:
                                    appt.OptionalAttendees.Add(attendee);
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            logger?.WriteLog($"ConvertToEwsAppointment: Failed adding recipient '{recipient.DisplayName}': {ex.Message}");
                        }
                    }
                }
                // Recurrence
                if (mapi.Recurrence != null && mapi.Recurrence.RecurrencePattern != null)
                {
                    try
                    {
                        // Only RecurrencePattern is read. A null result leaves the appointment
                        // non-recurring, and an exception is logged here instead of failing the
                        // whole appointment.
                        Recurrence recurrence = ConvertMapiRecurrenceToEws(mapi.Recurrence.RecurrencePattern);
                        if (recurrence != null) appt.Recurrence = recurrence;
                    }
                    catch (Exception ex)
                    {
                        logger?.WriteLog($"ConvertToEwsAppointment: Failed converting recurrence: {ex.Message}");
                    }
                }
                // Attachments
                /* Converts Aspose MapiCalendar.Attachments into EWS file attachments. */
                if (mapi.Attachments != null && mapi.Attachments.Count > 0)
                {
                    foreach (MapiAttachment attachment in mapi.Attachments)
                    {
                        try
                        {
                            if (attachment == null)
                                continue;
                            // ObjectData takes precedence. When it is present only its Data bytes
                            // are considered, and BinaryData is read only when ObjectData is null.
                            if (attachment.ObjectData != null)
                            {
                                byte[]? bytes = attachment.ObjectData.Data;
                                if (bytes != null && bytes.Length > 0)
                                {
                                    // The name falls back from LongFileName to FileName to
                                    // "attachment.dat". An attachment with only FileName "a.txt"
                                    // is added as a.txt.
                                    string fileName = (string.IsNullOrWhiteSpace(attachment.LongFileName)
                                        ? (string.IsNullOrWhiteSpace(attachment.FileName) ? "attachment.dat" : attachment.FileName)
                                        : attachment.LongFileName);
                                    appt.Attachments.AddFileAttachment(fileName, bytes);
                                }
                            }
                            else if (attachment.BinaryData != null && attachment.BinaryData.Length > 0)
                            {
                                string fileName = (string.IsNullOrWhiteSpace(attachment.LongFileName)
                                    ? (string.IsNullOrWhiteSpace(attachment.FileName) ? "attachment.dat" : attachment.FileName)
                                    : attachment.LongFileName);
                                appt.Attachments.AddFileAttachment(fileName, attachment.BinaryData);
                            }
                            else
                            {
                                // Attachments with neither ObjectData nor non-empty BinaryData are
                                // logged and left out.
                                logger?.WriteLog($"ConvertToEwsAppointment: Skipped attachment '{attachment.DisplayName}' — no binary data.");
                            }
                        }
                        catch (Exception ex)
                        {
                            logger?.WriteLog($"ConvertToEwsAppointment: Failed adding attachment '{attachment?.DisplayName}': {ex.Message}");
                        }
                    }
                }
                return appt;
            }
            catch (Exception ex)
            {
                logger?.WriteLog($"[Error]: ConvertToEwsAppointment failed: {ex.Message}");
                // The partly built appointment is discarded, so the caller cannot tell this
                // failure from a null input except through the log.
                return null;
            }
        }

        // Helper: assigns timezone, fallback UTC
        private static TimeZoneInfo GetTimeZone(MapiCalendar mapi)
        {
            // The first attempt uses the start zone's key name as a system time-zone id. An
            // unknown id throws, and the empty catch lets the next step run.
            if (!string.IsNullOrWhiteSpace(mapi.StartDateTimeZone.KeyName))
            {
                try
                {
                    return TimeZoneInfo.FindSystemTimeZoneById(mapi.StartDateTimeZone.KeyName);
                }
                catch { }
            }
            // The second attempt looks up the same key name again, or the id "UTC" when the key
            // name is null; a failure here also falls through.
            if (!string.IsNullOrWhiteSpace(mapi.ClientIntent.ToString()))
            {
                try
                {
                    return TimeZoneInfo.FindSystemTimeZoneById(mapi.StartDateTimeZone.KeyName ?? "UTC");
                }
                catch { }
            }
            // Reached when neither lookup succeeded, for example with a key name that is not a
            // system id on this machine.
            return TimeZoneInfo.Utc;
        }

        /// <summary>
        /// This is the same table as ConvertSensitivity written as a switch expression: None and
        /// unknown values become Normal.
        /// </summary>
        private static Microsoft.Exchange.WebServices.Data.Sensitivity MapSensitivity(MapiSensitivity s) => s switch
        {
            MapiSensitivity.Personal => Microsoft.Exchange.WebServices.Data.Sensitivity.Personal,
            MapiSensitivity.Private => Microsoft.Exchange.WebServices.Data.Sensitivity.Private,
            MapiSensitivity.CompanyConfidential => Microsoft.Exchange.WebServices.Data.Sensitivity.Confidential,
            _ => Microsoft.Exchange.WebServices.Data.Sensitivity.Normal
        };

        /// <summary>
        /// Importance follows the same rule as for tasks: a missing PR_IMPORTANCE or any value
        /// other than 0 or 2 gives Normal, 0 gives Low and 2 gives High.
        /// </summary>
        private static Microsoft.Exchange.WebServices.Data.Importance MapImportance(MapiCalendar mapi)
        {
            var importanceProp = mapi.Properties[MapiPropertyTag.PR_IMPORTANCE];
            if (importanceProp == null) return Microsoft.Exchange.WebServices.Data.Importance.Normal;

            int val = importanceProp.GetInt32();
            return val switch
            {
                0 => Microsoft.Exchange.WebServices.Data.Importance.Low,
                2 => Microsoft.Exchange.WebServices.Data.Importance.High,
                _ => Microsoft.Exchange.WebServices.Data.Importance.Normal
            };
        }

        /// <summary>
        /// Free, Tentative and OutOfOffice map directly, with OutOfOffice becoming OOF. Every other
        /// status, Busy included, becomes Busy.
        /// </summary>
        private static Microsoft.Exchange.WebServices.Data.LegacyFreeBusyStatus MapBusyStatus(MapiCalendarBusyStatus status) => status switch
        {
            MapiCalendarBusyStatus.Free => Microsoft.Exchange.WebServices.Data.LegacyFreeBusyStatus.Free,
            MapiCalendarBusyStatus.Tentative => Microsoft.Exchange.WebServices.Data.LegacyFreeBusyStatus.Tentative,
            MapiCalendarBusyStatus.OutOfOffice => Microsoft.Exchange.WebServices.Data.LegacyFreeBusyStatus.OOF,
            _ => Microsoft.Exchange.WebServices.Data.LegacyFreeBusyStatus.Busy
        };

        /// <summary>
        /// This is the appointment counterpart of ConvertTaskRecurrence, with the same builders. It
        /// takes the pattern directly, falls back to today's local date instead of the UTC time,
        /// and accepts any set EndDate without the 1970 bound.
        /// </summary>
        private static Recurrence? ConvertMapiRecurrenceToEws(MapiCalendarRecurrencePattern pattern)
        {
            if (pattern == null) return null;
            // DateTime.Today is the local date at midnight, so an unset start places the series on
            // today. That date's month also drives the yearly builders.
            DateTime start = pattern.StartDate == DateTime.MinValue ? System.DateTime.Today : pattern.StartDate;
            var patternFactory = new Dictionary<MapiCalendarRecurrencePatternType, Func<Recurrence>>
            {
                { MapiCalendarRecurrencePatternType.Day, () =>
                    {
                        if (pattern is not MapiCalendarDailyRecurrencePattern daily)
                            return null;

                        // Period is the EWS daily interval, so a Period of 2 gives every other
                        // day.
                        return new Recurrence.DailyPattern(
                            start,
                            (int)daily.Period
                        );
                    }
                },
                { MapiCalendarRecurrencePatternType.Week, () =>
                    {
                        if (pattern is not MapiCalendarWeeklyRecurrencePattern weekly)
                            return null;

                        // Every set day of the week reaches the EWS pattern, in Sunday-to-Saturday
                        // order.
                        var daysOfWeek = ConvertMapiDaysOfWeekToEws(weekly.DayOfWeek);
                        // The week interval comes from Period unchanged, with the day list built
                        // from every set flag.
                        return new Recurrence.WeeklyPattern(
                            start,
                            (int)weekly.Period,
                            daysOfWeek
                        );
                    }
                },
                { MapiCalendarRecurrencePatternType.Month, () =>
                    {
                        if (pattern is not MapiCalendarYearlyAndMonthlyRecurrencePattern monthly)
                            return null;

                        // Period 1 and Day 15 repeat on the 15th of every month.
                        return new Recurrence.MonthlyPattern(
                            start,
                            (int)monthly.Period,
                            (int)monthly.Day
                        );
                    }
                },
                { MapiCalendarRecurrencePatternType.MonthNth, () =>
                    {
                        // Only the first set weekday is passed, so a source flagged Tuesday and
                        // Thursday becomes a Tuesday-only relative pattern.
                        if (pattern is not MapiCalendarYearlyAndMonthlyRecurrencePattern monthly)
                            return null;

                        // MAPI counts the week of the month from 1 (5 is the last), EWS from 0.
                        return new Recurrence.RelativeMonthlyPattern(
                            start,
                            (int)monthly.Period,
                            ConvertMapiDayOfWeekToEws(monthly.DayOfWeek),
                            (DayOfTheWeekIndex)((int)monthly.Position - 1)
                        );
                    }
                },
                { MapiCalendarRecurrencePatternType.HjMonth, () =>
                    {
                        if (pattern is not MapiCalendarYearlyAndMonthlyRecurrencePattern yearly)
                            return null;

                        // The month is taken from start, so a fallback start of today uses the
                        // current month.
                        var month = (Microsoft.Exchange.WebServices.Data.Month)start.Month;
                        return new Recurrence.YearlyPattern(
                            start,
                            month,
                            (int)yearly.Day
                        );
                    }
                },
                { MapiCalendarRecurrencePatternType.HjMonthNth, () =>
                    {
                        if (pattern is not MapiCalendarYearlyAndMonthlyRecurrencePattern yearly)
                            return null;

                        // As in the task converter, HjMonthNth reuses the HjMonth construction and
                        // ignores the source position and weekday.
                        var month = (Microsoft.Exchange.WebServices.Data.Month)start.Month;
                        return new Recurrence.YearlyPattern(
                            start,
                            month,
                            (int)yearly.Day
                        );
                    }
                }
            };

            // Unknown pattern types and builder class mismatches both end in null, which the
            // caller treats as no recurrence.
            if (!patternFactory.TryGetValue(pattern.PatternType, out var createPattern))
            {
                return null;
            }

            Recurrence? ewsRecurrence = createPattern();
            if (ewsRecurrence == null) return null;
            // EndAfterDate needs a set end date, and EndAfterNOccurrences needs a nonzero count.
            // Anything else, NeverEnd included, leaves the series without an end;
            // EndAfterNOccurrences with OccurrenceCount 10 stops after ten occurrences.
            if (pattern.EndType == MapiCalendarRecurrenceEndType.EndAfterDate &&
                pattern.EndDate != DateTime.MinValue)
            {
                ewsRecurrence.EndDate = pattern.EndDate;
            }
            else if (pattern.EndType == MapiCalendarRecurrenceEndType.EndAfterNOccurrences &&
                     pattern.OccurrenceCount != 0)
            {
                ewsRecurrence.NumberOfOccurrences = (int)pattern.OccurrenceCount;
            }

            return ewsRecurrence;
        }
        
        /// <summary>
        /// This reduces a flag set to a single EWS day for the relative monthly pattern, and
        /// ConvertMapiDaysOfWeekToEws calls it once per set flag. Tuesday together with Thursday
        /// gives Tuesday.
        /// </summary>
        private static Microsoft.Exchange.WebServices.Data.DayOfTheWeek ConvertMapiDayOfWeekToEws(MapiCalendarDayOfWeek mapiDay)
        {
            // The table is rebuilt on every call and is only read, never stored.
            var mapping = new Dictionary<MapiCalendarDayOfWeek, Microsoft.Exchange.WebServices.Data.DayOfTheWeek>
            {
                { MapiCalendarDayOfWeek.Sunday,    Microsoft.Exchange.WebServices.Data.DayOfTheWeek.Sunday },
                { MapiCalendarDayOfWeek.Monday,    Microsoft.Exchange.WebServices.Data.DayOfTheWeek.Monday },
                { MapiCalendarDayOfWeek.Tuesday,   Microsoft.Exchange.WebServices.Data.DayOfTheWeek.Tuesday },
                { MapiCalendarDayOfWeek.Wednesday, Microsoft.Exchange.WebServices.Data.DayOfTheWeek.Wednesday },
                { MapiCalendarDayOfWeek.Thursday,  Microsoft.Exchange.WebServices.Data.DayOfTheWeek.Thursday },
                { MapiCalendarDayOfWeek.Friday,    Microsoft.Exchange.WebServices.Data.DayOfTheWeek.Friday },
                { MapiCalendarDayOfWeek.Saturday,  Microsoft.Exchange.WebServices.Data.DayOfTheWeek.Saturday }
            };
            // Days are tested in the order Sunday through Saturday and only the first flag that is
            // set is returned. When no flag matches, Monday is returned.
            foreach (var pair in mapping)
                if (mapiDay.HasFlag(pair.Key))
                    return pair.Value;
            return Microsoft.Exchange.WebServices.Data.DayOfTheWeek.Monday;
        }

        /// <summary>
        /// Every day whose flag is set, Sunday through Saturday, so Tuesday and Thursday give both
        /// days; with no flag set, Monday alone.
        /// </summary>
        private static Microsoft.Exchange.WebServices.Data.DayOfTheWeek[] ConvertMapiDaysOfWeekToEws(MapiCalendarDayOfWeek mapiDays)
        {
            var days = new List<Microsoft.Exchange.WebServices.Data.DayOfTheWeek>();
            // The loop walks single-bit values from Sunday up to Saturday by doubling. It relies
            // on the days being consecutive bit flags with Sunday the lowest, and converts each
            // set bit on its own.
            for (int flag = (int)MapiCalendarDayOfWeek.Sunday; flag <= (int)MapiCalendarDayOfWeek.Saturday; flag <<= 1)
                if (mapiDays.HasFlag((MapiCalendarDayOfWeek)flag))
                    days.Add(ConvertMapiDayOfWeekToEws((MapiCalendarDayOfWeek)flag));
            // When no bit in the range is set, the single-day converter's Monday fallback is used,
            // so the weekly pattern never receives an empty day list.
            return days.Count > 0 ? days.ToArray() : new[] { ConvertMapiDayOfWeekToEws(mapiDays) };
        }

        /// <summary>Skip obviously invalid/sentinel dates.</summary>
        internal static bool IsValidDate(DateTime dt) =>
            dt != System.DateTime.MinValue
            && dt != System.DateTime.MaxValue
            && dt > new System.DateTime(1970, 1, 1)
            && dt < new System.DateTime(4500, 1, 1);
    }
}
