using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Aspose.Email.Mapi;
using Microsoft.Exchange.WebServices.Data;
using MOCommunicator;
using Xunit;
using Task = Microsoft.Exchange.WebServices.Data.Task;
using MapiSensitivity = Aspose.Email.Storage.Pst.MapiSensitivity;

namespace Tests
{
    /// <summary>Calendar and task jobs over EWS against the running stand-in, and the converter rules they rest on.</summary>
    public class EwsTests
    {
        /// <summary>
        /// Given as UTC. The assertions turn server times back with ToUniversalTime before
        /// comparing them against this value and its offsets.
        /// </summary>
        static readonly DateTime Start = new DateTime(2024, 5, 6, 9, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Attachment content, compared byte for byte after the round trip and again after the copy
        /// to a second mailbox.
        /// </summary>
        static readonly byte[] Bytes = Encoding.UTF8.GetBytes("agenda: 1. budget");

        /// <summary>
        /// Each call builds a fresh instance with fresh tokens. The third argument, which the
        /// migration tests fill with an execution controller, is left null so nothing can stop
        /// these calls.
        /// </summary>
        static CalendarOperations Cal() => new CalendarOperations(TestEnv.Tokens(), TestEnv.Logger(), null);
        static TaskOperations Tasks() => new TaskOperations(TestEnv.Tokens(), TestEnv.Logger(), null);

        /// <summary>
        /// Builds an appointment touching every mapping the calendar tests check: HTML body,
        /// location, a one-hour span, a 30-minute reminder, tentative busy status, private
        /// sensitivity, and a weekly rule every second Monday ending after five occurrences.
        /// </summary>
        static MapiCalendar Meeting(string subject)
        {
            var m = new MapiCalendar
            {
                Subject = subject, BodyHtml = "<p>agenda</p>", Location = "Room 1", StartDate = Start, EndDate = Start.AddHours(1),
                ReminderSet = true, ReminderDelta = 30, BusyStatus = MapiCalendarBusyStatus.Tentative, Sensitivity = MapiSensitivity.Private,
                Recurrence = new MapiCalendarRecurrence { RecurrencePattern = new MapiCalendarWeeklyRecurrencePattern
                    { StartDate = Start, Period = 2, DayOfWeek = MapiCalendarDayOfWeek.Monday, EndType = MapiCalendarRecurrenceEndType.EndAfterNOccurrences, OccurrenceCount = 5 } }
            };
            // PR_IMPORTANCE 2 is expected to come back as Importance.High.
            m.Properties.Add(MapiPropertyTag.PR_IMPORTANCE, 2);
            m.Attendees.AppointmentRecipients.Add(TestEnv.Bob, "Bob", MapiRecipientType.MAPI_TO);
            m.Attendees.AppointmentRecipients.Add(TestEnv.Carol, "Carol", MapiRecipientType.MAPI_CC);
            // A blind-copy recipient and, on the next line, one with an empty address; neither
            // should appear among the converted attendees.
            m.Attendees.AppointmentRecipients.Add("hidden@contoso.test", "Hidden", MapiRecipientType.MAPI_BCC);
            m.Attendees.AppointmentRecipients.Add("", "No address", MapiRecipientType.MAPI_TO);
            // The unsendable room recipient is expected first among the required attendees, ahead
            // of the MAPI_TO ones.
            m.Attendees.AppointmentUnsendableRecipients.Add("room@contoso.test", "Room", MapiRecipientType.MAPI_TO);
            m.Attachments.Add(new MapiAttachment { LongFileName = "agenda.txt", BinaryData = Bytes });
            return m;
        }

        /// <summary>
        /// Builds a task with a text body, a due date three days after the start, 40 percent in
        /// progress, a reminder two days after the start, and a rule on day 15 every three months
        /// ending a year after the start.
        /// </summary>
        static MapiTask Todo(string subject)
        {
            // The categories hold a blank entry, which the conversion is expected to leave out, so
            // only Red remains.
            var t = new MapiTask
            {
                Subject = subject, Body = "steps", StartDate = Start, DueDate = Start.AddDays(3), Status = MapiTaskStatus.InProgress,
                PercentComplete = 40, Sensitivity = MapiSensitivity.Personal, ReminderSet = true, ReminderTime = Start.AddDays(2),
                Categories = new[] { "Red", " " }, Companies = new[] { "Contoso" }, Mileage = "12 km", Billing = "B-7",
                Recurrence = new MapiCalendarYearlyAndMonthlyRecurrencePattern
                    { StartDate = Start, Period = 3, Day = 15, EndType = MapiCalendarRecurrenceEndType.EndAfterDate, EndDate = Start.AddYears(1) }
            };
            // PR_IMPORTANCE 0 is expected to map to Importance.Low.
            t.Properties.Add(MapiPropertyTag.PR_IMPORTANCE, 0);
            return t;
        }

        // ---- Calendar ----

        [Fact]
        public void CalendarFolder_IsCreatedOnce_AndListedUnderCalendar()
        {
            var cal = Cal(); string err = null; var name = TestEnv.Unique("cal");
            var id = cal.CreateFolder(name, null, TestEnv.Alice, ref err);
            Assert.NotNull(id);
            // A second create with the same name under the same parent yields null instead of a
            // second folder.
            Assert.Null(cal.CreateFolder(name, null, TestEnv.Alice, ref err));
            // The listing under the calendar root (null parent) must hold this id once, with
            // folder class IPF.Appointment.
            var f = Assert.Single(cal.GetFolders(ref err, TestEnv.Alice, null), x => x.Id == id);
            Assert.Equal(name, f.DisplayName);
            Assert.Equal("IPF.Appointment", f.FolderType);
        }

        [Fact]
        public void CalendarFoldersAndEvents_AreListedPastOnePage()
        {
            var cal = Cal(); string err = null;
            // CreateCalendarFolder returns a FolderId, so UniqueId is taken for the string-based
            // calls below.
            var parent = cal.CreateCalendarFolder(null, TestEnv.Unique("calpage"), TestEnv.Alice, ref err).UniqueId;
            // Seven subfolders and seven events, meant to span more than one page of listing; each
            // listing must return all of them in creation order.
            var names = Enumerable.Range(1, 7).Select(i => "sub" + i).ToList();
            foreach (var n in names) Assert.NotNull(cal.CreateCalendarFolder(parent, n, TestEnv.Alice, ref err));
            Assert.Equal(names, cal.GetCalendarFolders(TestEnv.Alice, parent, ref err).Select(f => f.DisplayName));
            var subjects = names.Select(n => "ev-" + n).ToList();
            foreach (var s in subjects)
                Assert.NotNull(cal.CreateAppointmentMapiInTarget(new MapiCalendar { Subject = s, StartDate = Start, EndDate = Start.AddHours(1) },
                    new FolderId(parent), TestEnv.Alice, ref err));
            Assert.Equal(subjects, cal.GetCalendarEventsItem(TestEnv.Alice, parent, ref err).Select(e => e.Subject));
        }

        [Fact]
        public void MapiAppointment_IsCreated_AndReadBackWithItsFields()
        {
            var cal = Cal(); string err = null; var subject = TestEnv.Unique("meeting");
            // CreateFolder returns the id as a string, which is wrapped in a FolderId for the
            // target.
            var folder = cal.CreateFolder(TestEnv.Unique("cal"), null, TestEnv.Alice, ref err);
            var id = cal.CreateAppointmentMapiInTarget(Meeting(subject), new FolderId(folder), TestEnv.Alice, ref err);
            // The error text serves as the assertion message, so a failed create reports why it
            // failed.
            Assert.True(id != null, err);
            var listed = Assert.Single(cal.GetCalendarEventsItem(TestEnv.Alice, folder, ref err));
            // The folder lists exactly this item, under the id the create returned.
            Assert.Equal((id, subject), (listed.Id, listed.Subject));

            // getEventContent loads the full appointment, whose fields are checked against the
            // Meeting fixture.
            var a = cal.getEventContent(TestEnv.Alice, id, ref err);
            Assert.Equal(subject, a.Subject);
            Assert.Equal((BodyType.HTML, "<p>agenda</p>"), (a.Body.BodyType, a.Body.Text));
            Assert.Equal(("Room 1", Start, Start.AddHours(1)), (a.Location, a.Start.ToUniversalTime(), a.End.ToUniversalTime()));
            Assert.Equal((true, 30), (a.IsReminderSet, a.ReminderMinutesBeforeStart));
            // High comes from PR_IMPORTANCE 2; Tentative and Private carry over from the MAPI busy
            // status and sensitivity.
            Assert.Equal((Importance.High, Sensitivity.Private, LegacyFreeBusyStatus.Tentative), (a.Importance, a.Sensitivity, a.LegacyFreeBusyStatus));
            // Unsendable recipients and MAPI_TO are required, MAPI_CC optional; BCC and address-less ones are dropped.
            Assert.Equal(new[] { "room@contoso.test", TestEnv.Bob }, a.RequiredAttendees.Select(x => x.Address));
            Assert.Equal(new[] { TestEnv.Carol }, a.OptionalAttendees.Select(x => x.Address));
            // Period 2 becomes Interval 2, the single Monday flag becomes one weekday, and the
            // occurrence count stays 5.
            var w = Assert.IsType<Recurrence.WeeklyPattern>(a.Recurrence);
            Assert.Equal((2, DayOfTheWeek.Monday, 5), (w.Interval, Assert.Single(w.DaysOfTheWeek), w.NumberOfOccurrences));
            var att = Assert.IsType<FileAttachment>(Assert.Single(a.Attachments));
            // A file attachment's content is only present after Load.
            att.Load();
            Assert.Equal("agenda.txt", att.Name);
            Assert.Equal(Bytes, att.Content);
        }

        [Fact]
        public void BoundAppointment_IsCopiedIntoSecondMailboxCalendar()
        {
            var cal = Cal(); string err = null; var subject = TestEnv.Unique("copy");
            var folder = cal.CreateFolder(TestEnv.Unique("cal"), null, TestEnv.Alice, ref err);
            // Saved directly, so the source carries an attached mail besides the file.
            var service = TestEnv.Tokens().GetExchangeService(out err);
            // Impersonation makes the direct save below land in TestEnv.Alice's mailbox.
            service.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, TestEnv.Alice);
            // The converter yields an unsaved appointment bound to this service, so an item
            // attachment can be added before Save.
            var made = MapiToEwsConverter.ConvertToEwsAppointment(service, Meeting(subject), TestEnv.Logger());
            var eml = Encoding.UTF8.GetBytes("Subject: minutes\r\n\r\nbudget agreed\r\n");
            // The copy is expected to carry this attached mail as a file named minutes.eml with
            // these same MIME bytes.
            var mail = made.Attachments.AddItemAttachment<EmailMessage>();
            mail.Name = "minutes"; mail.Item.MimeContent = new MimeContent("UTF-8", eml);
            // SendToNone saves the appointment without sending invitations to its attendees.
            made.Save(new FolderId(folder), SendInvitationsMode.SendToNone);
            var src = cal.getEventContent(TestEnv.Alice, made.Id.UniqueId, ref err);

            // With a null folder the copy goes to TestEnv.Bob's default calendar, which is the one
            // the null-folder listing below searches.
            var newId = cal.CreateAppointmentInTarget(src, null, TestEnv.Bob, ref err);
            Assert.True(newId != null, err);
            Assert.Contains(cal.GetCalendarEventsItem(TestEnv.Bob, null, ref err), e => e.Id == newId && e.Subject == subject);
            var copy = cal.getEventContent(TestEnv.Bob, newId, ref err);
            Assert.Equal(("<p>agenda</p>", Start), (copy.Body.Text, copy.Start.ToUniversalTime()));
            // The attendee order, room first, survives the copy.
            Assert.Equal(new[] { "room@contoso.test", TestEnv.Bob }, copy.RequiredAttendees.Select(x => x.Address));
            Assert.Equal(2, Assert.IsType<Recurrence.WeeklyPattern>(copy.Recurrence).Interval);
            var atts = copy.Attachments.Select(a => Assert.IsType<FileAttachment>(a)).ToList();
            // Both attachments come out as file attachments: the original file first, then the
            // attached mail as .eml.
            Assert.Equal(new[] { "agenda.txt", "minutes.eml" }, atts.Select(a => a.Name));
            atts.ForEach(a => a.Load());
            Assert.Equal(new[] { Bytes, eml }, atts.Select(a => a.Content));
        }

        [Fact]
        public void Operations_WithoutAService_ReturnNullAndTheTokenError()
        {
            // The wrong secret makes the token request fail, so no service can be built.
            var tokens = new TokkenHandler(TestEnv.Tenant, TestEnv.ClientId, "wrong-secret", TestEnv.Logger());
            string err = null;
            // Each class returns null and writes the token failure into the error, prefixed by the
            // service step.
            Assert.Null(new CalendarOperations(tokens, TestEnv.Logger(), null).GetCalendarFolders(TestEnv.Alice, null, ref err));
            Assert.StartsWith("Failed to get ExchangeService: Token request failed", err);
            Assert.Null(new TaskOperations(tokens, TestEnv.Logger(), null).GetTaskItemsList(TestEnv.Alice, null, out err));
            Assert.StartsWith("Failed to get ExchangeService: Token request failed", err);
        }

        // ---- Tasks ----

        [Fact]
        public void TaskFolder_IsCreatedOnce_AndListedUnderRoot()
        {
            var ops = Tasks(); var name = TestEnv.Unique("tasks");
            // CreateTaskFolder returns a FolderId, or null on failure.
            var id = ops.CreateTaskFolder(null, name, TestEnv.Alice, out var err);
            Assert.True(id != null, err);
            // Creating the same name again gives null, with the error text Conflict.
            Assert.Null(ops.CreateTaskFolder(null, name, TestEnv.Alice, out err));
            Assert.Equal("Conflict", err);
            Assert.Contains(ops.GetTaskFolders(TestEnv.Alice, null, out err), f => f.Id == id.UniqueId && f.DisplayName == name);
            // A listing of Bob's folders in between leaves the next call for Alice in Alice's mailbox.
            Assert.NotNull(ops.GetTaskFolders(TestEnv.Bob, null, out err));
            var second = ops.CreateTaskFolder(null, name + "-2", TestEnv.Alice, out err);
            // GetFolders reports the second folder with folder class IPF.Task.
            Assert.Contains(ops.GetFolders(ref err, TestEnv.Alice, null), f => f.Id == second.UniqueId && f.FolderType == "IPF.Task");
        }

        [Fact]
        public void TaskFoldersAndTasks_AreListedPastOnePage()
        {
            var ops = Tasks();
            var parent = ops.CreateTaskFolder(null, TestEnv.Unique("taskpage"), TestEnv.Alice, out var err).UniqueId;
            var names = Enumerable.Range(1, 7).Select(i => "sub" + i).ToList();
            foreach (var n in names) Assert.NotNull(ops.CreateTaskFolder(parent, n, TestEnv.Alice, out err));
            Assert.Equal(names, ops.GetTaskFolders(TestEnv.Alice, parent, out err).Select(f => f.DisplayName));
            var subjects = names.Select(n => "task-" + n).ToList();
            // These tasks carry only a subject. Like the seven folders, all seven must be listed,
            // in creation order.
            foreach (var s in subjects) Assert.NotNull(ops.CreateTaskMapiInTarget(new MapiTask { Subject = s }, new FolderId(parent), TestEnv.Alice, out err));
            Assert.Equal(subjects, ops.GetTaskItemsList(TestEnv.Alice, parent, out err).Select(t => t.Subject));
        }

        [Fact]
        public void MapiTask_IsCreated_AndReadBackWithItsFields()
        {
            var ops = Tasks(); var subject = TestEnv.Unique("todo");
            var folder = ops.CreateTaskFolder(null, TestEnv.Unique("tasks"), TestEnv.Alice, out var err).UniqueId;
            var id = ops.CreateTaskMapiInTarget(Todo(subject), new FolderId(folder), TestEnv.Alice, out err);
            Assert.True(id != null, err);
            var listed = Assert.Single(ops.GetTaskItemsList(TestEnv.Alice, folder, out err));
            Assert.Equal((id, subject), (listed.Id, listed.Subject));

            var t = ops.GetTaskContent(TestEnv.Alice, id, out err);
            // A plain Body is stored as a text body.
            Assert.Equal((subject, "steps", BodyType.Text), (t.Subject, t.Body.Text, t.Body.BodyType));
            Assert.Equal((Start, Start.AddDays(3)), (t.StartDate.Value.ToUniversalTime(), t.DueDate.Value.ToUniversalTime()));
            // PercentComplete comes back as a double.
            Assert.Equal((TaskStatus.InProgress, 40d), (t.Status, t.PercentComplete));
            Assert.Equal((Importance.Low, Sensitivity.Personal), (t.Importance, t.Sensitivity));
            // The MAPI reminder time is read back as ReminderDueBy.
            Assert.Equal((true, Start.AddDays(2)), (t.IsReminderSet, t.ReminderDueBy.ToUniversalTime()));
            Assert.Equal(new[] { "Red" }, t.Categories);
            Assert.Equal(new[] { "Contoso" }, t.Companies);
            Assert.Equal(("12 km", "B-7"), (t.Mileage, t.BillingInformation));
            // A yearly-and-monthly pattern with a Day becomes a MonthlyPattern: Period 3 becomes
            // the Interval, Day 15 becomes DayOfMonth, and the end date is kept.
            var m = Assert.IsType<Recurrence.MonthlyPattern>(t.Recurrence);
            Assert.Equal((3, 15, Start.AddYears(1)), (m.Interval, m.DayOfMonth, m.EndDate.Value.ToUniversalTime()));
        }

        [Fact]
        public void BoundTask_IsCopiedIntoSecondMailbox()
        {
            var ops = Tasks(); var subject = TestEnv.Unique("copytask");
            var folder = ops.CreateTaskFolder(null, TestEnv.Unique("tasks"), TestEnv.Alice, out var err).UniqueId;
            // The source is created and read back as a bound EWS task in one chain.
            var src = ops.GetTaskContent(TestEnv.Alice, ops.CreateTaskMapiInTarget(Todo(subject), new FolderId(folder), TestEnv.Alice, out err), out err);

            // Copied into the well-known Tasks folder of TestEnv.Bob's mailbox.
            var newId = ops.CreateTaskInTarget(src, new FolderId(WellKnownFolderName.Tasks), TestEnv.Bob, out err);
            Assert.True(newId != null, err);
            var copy = ops.GetTaskContent(TestEnv.Bob, newId, out err);
            Assert.Equal((subject, "steps", Start.AddDays(3)), (copy.Subject, copy.Body.Text, copy.DueDate.Value.ToUniversalTime()));
            Assert.Equal((TaskStatus.InProgress, 40d, Importance.Low), (copy.Status, copy.PercentComplete, copy.Importance));
            Assert.Equal(new[] { "Contoso" }, copy.Companies);
            Assert.Equal(15, Assert.IsType<Recurrence.MonthlyPattern>(copy.Recurrence).DayOfMonth);
        }

        // ---- Converter rules ----

        static Task ConvertTask(MapiTask t) => MapiToEwsConverter.ConvertMapiTaskToEws(null, t, null);

        /// <summary>The pattern converted on both paths: as a task's and as an appointment's recurrence.</summary>
        static IEnumerable<Recurrence> BothPaths(MapiCalendarRecurrencePattern p)
        {
            // The start is set on the shared pattern before both conversions, so both results can
            // be compared with Start.
            p.StartDate = Start;
            // Both conversions receive the same pattern object, with null for the service and the
            // logger.
            yield return ConvertTask(new MapiTask { Recurrence = p }).Recurrence;
            yield return MapiToEwsConverter.ConvertToEwsAppointment(null, new MapiCalendar { Recurrence = new MapiCalendarRecurrence { RecurrencePattern = p } }, null).Recurrence;
        }

        [Fact]
        public void Converter_TaskStatusAndPercent()
        {
            // Complete forces 100 percent whatever PercentComplete says (30 here), and takes
            // CompleteDate from DateCompleted.
            var done = ConvertTask(new MapiTask { Status = MapiTaskStatus.Complete, PercentComplete = 30, DateCompleted = Start });
            Assert.Equal((TaskStatus.Completed, 100d, (DateTime?)Start), (done.Status, done.PercentComplete, done.CompleteDate));
            // Without DateCompleted there is no CompleteDate.
            Assert.Null(ConvertTask(new MapiTask { Status = MapiTaskStatus.Complete }).CompleteDate);
            // Waiting maps to WaitingOnOthers. A value of 150 lies outside 0 to 100 and comes out
            // as 0.
            var waiting = ConvertTask(new MapiTask { Status = MapiTaskStatus.Waiting, PercentComplete = 150 });
            Assert.Equal((TaskStatus.WaitingOnOthers, 0d), (waiting.Status, waiting.PercentComplete));
        }

        [Fact]
        public void Converter_Importance_FromPrImportance()
        {
            // The same table holds for tasks and appointments: 0, 1 and 2 give Low, Normal and
            // High, and a missing property gives Normal.
            var cases = new (int? value, Importance expected)[] { (0, Importance.Low), (1, Importance.Normal), (2, Importance.High), (null, Importance.Normal) };
            foreach (var (value, expected) in cases)
            {
                var t = new MapiTask(); var c = new MapiCalendar();
                if (value.HasValue) { t.Properties.Add(MapiPropertyTag.PR_IMPORTANCE, value.Value); c.Properties.Add(MapiPropertyTag.PR_IMPORTANCE, value.Value); }
                Assert.Equal(expected, ConvertTask(t).Importance);
                Assert.Equal(expected, MapiToEwsConverter.ConvertToEwsAppointment(null, c, null).Importance);
            }
        }

        [Fact]
        public void Converter_WeeklyPattern_KeepsEveryWeekdayAndPeriod()
        {
            // Days are OR-ed flags, and each set flag becomes one weekday, listed Sunday before
            // Saturday. With no flag at all the pattern falls back to Monday.
            var cases = new[] {
                (MapiCalendarDayOfWeek.Tuesday | MapiCalendarDayOfWeek.Thursday, new[] { DayOfTheWeek.Tuesday, DayOfTheWeek.Thursday }),
                (MapiCalendarDayOfWeek.Sunday | MapiCalendarDayOfWeek.Saturday, new[] { DayOfTheWeek.Sunday, DayOfTheWeek.Saturday }),
                (MapiCalendarDayOfWeek.None, new[] { DayOfTheWeek.Monday }) };
            foreach (var (days, expected) in cases)
                foreach (var r in BothPaths(new MapiCalendarWeeklyRecurrencePattern { DayOfWeek = days, Period = 3 }))
                {
                    var w = Assert.IsType<Recurrence.WeeklyPattern>(r);
                    Assert.Equal((3, Start), (w.Interval, w.StartDate));
                    Assert.Equal(expected, w.DaysOfTheWeek.ToArray());
                }
        }

        [Fact]
        public void Converter_MonthlyPattern_PeriodIsIntervalAndDayIsDayOfMonth()
        {
            // With no PatternType set, the yearly-and-monthly pattern converts to a plain monthly
            // one.
            foreach (var r in BothPaths(new MapiCalendarYearlyAndMonthlyRecurrencePattern { Period = 2, Day = 20 }))
            {
                var m = Assert.IsType<Recurrence.MonthlyPattern>(r);
                Assert.Equal((2, 20), (m.Interval, m.DayOfMonth));
            }
            // An Nth rule: the second Tuesday, the last Friday.
            var nth = new[] { (MapiCalendarDayOfWeek.Tuesday, MapiCalendarRecurrencePatternPosition.Second, DayOfTheWeek.Tuesday, DayOfTheWeekIndex.Second),
                (MapiCalendarDayOfWeek.Friday, MapiCalendarRecurrencePatternPosition.Last, DayOfTheWeek.Friday, DayOfTheWeekIndex.Last) };
            // MonthNth turns DayOfWeek and Position into the weekday and index of a relative
            // monthly pattern.
            foreach (var (day, position, expDay, expIndex) in nth)
                foreach (var r in BothPaths(new MapiCalendarYearlyAndMonthlyRecurrencePattern { PatternType = MapiCalendarRecurrencePatternType.MonthNth, Period = 2, DayOfWeek = day, Position = position }))
                {
                    var m = Assert.IsType<Recurrence.RelativeMonthlyPattern>(r);
                    Assert.Equal((2, expDay, expIndex), (m.Interval, m.DayOfTheWeek, m.DayOfTheWeekIndex));
                }
        }

        [Fact]
        public void Converter_RecurrenceEnds_ByCountOrByDate()
        {
            var until = Start.AddMonths(6);
            // A count ends the series only when the type is EndAfterNOccurrences and the count is
            // above zero. A date ends it only when the type is EndAfterDate and the date is not
            // DateTime.MinValue. NeverEnd sets neither.
            var cases = new (MapiCalendarRecurrenceEndType type, uint count, DateTime end, int? expCount, DateTime? expEnd)[] {
                (MapiCalendarRecurrenceEndType.EndAfterNOccurrences, 8, until, 8, null),
                (MapiCalendarRecurrenceEndType.EndAfterNOccurrences, 0, until, null, null),
                (MapiCalendarRecurrenceEndType.EndAfterDate, 8, until, null, until),
                (MapiCalendarRecurrenceEndType.EndAfterDate, 8, DateTime.MinValue, null, null),
                (MapiCalendarRecurrenceEndType.NeverEnd, 8, until, null, null) };
            foreach (var c in cases)
                foreach (var r in BothPaths(new MapiCalendarDailyRecurrencePattern { Period = 1, EndType = c.type, OccurrenceCount = c.count, EndDate = c.end }))
                    Assert.Equal((c.expCount, c.expEnd), (r.NumberOfOccurrences, r.EndDate));
        }
    }
}
