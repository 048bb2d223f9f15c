/*
 * Runs the four migrations end to end. A small JSON-backed store file is written to the temp
 * folder and migrated into TestEnv.Carol's mailbox under unique folder names, then read back
 * through the Graph and EWS operations classes. Migrate joins the steps for one mapping: totals
 * are counted first, the file type is detected once, and mail, contacts, calendar and tasks then
 * run in that order over one opened storage, with each failure collected as a message. Progress
 * reads per-file counts from the job's progress file. Writing Stopped to the job's execution-state
 * file halts a run, as StopAfterFirstUpload shows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using CommonAPI;
using CommonAPI.PstToO365;
using LocalOprations.PstToO365;
using MOCommunicator;
using Newtonsoft.Json;
using O365MigrationEngine;
using OFCommunicator;
using OutlookFileMigration;
using Xunit;
using TaskStatus = Microsoft.Exchange.WebServices.Data.TaskStatus;

namespace Tests
{
    /// <summary>
    /// The migration behind the licence check (the stand-in licence is always Demo), joined as Program.MigrateAllTypes
    /// joins it, into Carol's mailbox under unique folder names.
    /// </summary>
    public class MigrationTests
    {
        static readonly string User = TestEnv.Carol;
        static readonly DateTime Start = new DateTime(2024, 5, 6, 9, 0, 0, DateTimeKind.Utc);

        /// <summary>Writes a stand-in store: "!BDN", 4 bytes, "SM" (PST) or "SO" (OST), a newline, then the root folder as JSON.</summary>
        internal static string Store(string signature, params object[] folders)
        {
            // The .pst extension is used for OST content too, because Detect decides by the
            // header, not by the name.
            string path = Path.Combine(Path.GetTempPath(), TestEnv.Unique("store") + ".pst");
            // The root has an empty DisplayName, and the given folders sit directly under it.
            File.WriteAllText(path, "!BDN0000" + signature + "\n" + JsonConvert.SerializeObject(new { DisplayName = "", Folders = folders }));
            return path;
        }

        internal static object Folder(string name, string cls, IEnumerable<object> messages, params object[] folders) =>
            new { DisplayName = name, ContainerClass = cls, Messages = messages, Folders = folders };

        static IEnumerable<object> Notes(int count, string prefix = "note") =>
            Enumerable.Range(1, count).Select(i => new { MessageClass = "IPM.Note", Subject = prefix + i, Body = "text " + i });

        /// <summary>
        /// With no folders selected, filterAllFolderSelected is true and every folder is migrated.
        /// </summary>
        static UserMapping Mapping(string path, string user = null, params string[] selected) => new UserMapping
        {
            SourceUser = new MappingUser { UserId = path },
            DestinationUser = new MappingUser { UserId = user ?? User },
            SelectedFolders = selected.ToList(),
            filterAllFolderSelected = selected.Length == 0
        };

        /// <summary>What MigrateAllTypes does for one mapping: count, detect, then each type over one storage; the errors it collects.</summary>
        static List<string> Migrate(string jobId, UserMapping mapping, bool isDemo = false, IMailDestination mailDest = null)
        {
            var job = new Job { Id = jobId, ItemTypes = new List<ItemTypeEnum> { ItemTypeEnum.Mail, ItemTypeEnum.Contact, ItemTypeEnum.Calendar, ItemTypeEnum.Task } };
            var log = TestEnv.Logger();
            var tokens = TestEnv.Tokens();
            // One controller for this job id, shared by Run and every operations class, so a stop
            // seen by one of them ends the rest.
            var ctrl = new ExecutionController(null, jobId);
            string path = mapping.SourceUser.UserId;
            var progress = new ProgressCoordinator(new FileProgressWriter(jobId), path, mapping.SelectedFolders, mapping.filterAllFolderSelected);
            // Totals are counted over the whole selection before any item moves, so each
            // percentage uses the full count as its denominator.
            progress.CountAndSetTotal();
            // Detected once; the result picks the OST or PST variant of every reader below.
            bool ost = OutlookFileDetector.Detect(path, log) == OutlookFileType.Ost;
            var errors = new List<string>();
            void Run(Action migrate)
            {
                // Once the controller reports a stop, the remaining types are skipped without
                // adding an error.
                if (ctrl.ShouldStop()) return;
                // An exception ends only that type's migration, and its message goes into the
                // returned list.
                try { migrate(); } catch (Exception ex) { errors.Add(ex.Message); }
            }
            using (var storage = PersonalStorage.FromFile(path, false))
            {
                Run(() => new MailMigration(progress).Initialize(job, ost ? new OstMailReader(storage, log) : new PstMailReader(storage, log),
                    mailDest ?? new MailOperations(tokens, log, ctrl), ItemTypeEnum.Mail, mapping, ctrl, log, isDemo));
                Run(() => new ContactMigration(progress).Initialize(job, ost ? new OstContactReader(storage, log) : new PstContactReader(storage, log),
                    new ContactOprations(tokens, log, ctrl), ItemTypeEnum.Contact, mapping, ctrl, log, isDemo));
                Run(() => new CalendarMigration(progress).Initialize(job, ost ? new OstCalendarReader(storage, log) : new PstCalendarReader(storage, log),
                    new CalendarOperations(tokens, log, ctrl), ItemTypeEnum.Calendar, mapping, ctrl, log, isDemo));
                Run(() => new TaskMigration(progress).Initialize(job, ost ? new OstTaskReader(storage, log) : new PstTaskReader(storage, log),
                    new TaskOperations(tokens, log, ctrl), ItemTypeEnum.Task, mapping, ctrl, log, isDemo));
            }
            return errors;
        }

        static (int Total, int Migrated, int Percent) Progress(string jobId, string path)
        {
            // The single entry for this store path in the job's progress file.
            var e = new JsonWriter<FileProgressState>(PathHelper.GetProgressFilePath(jobId)).Read().Files.Single(f => f.FilePath == path);
            return (e.TotalItems, e.MigratedItems, e.ProgressPercent);
        }

        static readonly MailOperations Mail = new MailOperations(TestEnv.Tokens(), TestEnv.Logger(), null);

        /// <summary>Id of the mail folder of that name under the parent (top level when null), or null.</summary>
        static string MailFolder(string name, string parentId = null)
        {
            string error = null;
            // The first folder with that display name, or null when there is none.
            return Mail.GetMailFolders(ref error, User, parentId).FirstOrDefault(f => f.DisplayName == name)?.Id;
        }

        static List<string> Subjects(string folderId)
        {
            string error = null;
            // Each subject is read from the message's MIME converted back to MAPI. The list is
            // then sorted, so listing order does not matter.
            return Mail.GetMailItemList(User, folderId, ref error)
                .Select(m => Mail.ConvertMimeToMapi(Mail.GetMimeContent(User, m.MessageId, ref error).MimeBytes, ref error).Subject)
                .OrderBy(s => s).ToList();
        }

        [Fact]
        public void Pst_AllTypes_LandInMailboxWithFoldersItemsAndFields()
        {
            string jobId = TestEnv.Unique("job"), top = TestEnv.Unique("mail"), people = TestEnv.Unique("people"),
                cal = TestEnv.Unique("cal"), todo = TestEnv.Unique("todo");
            string path = Store("SM",
                Folder(top, "IPF.Note", new[] { new { Subject = "hello", Body = "hi", Recipients = new[] { new { EmailAddress = TestEnv.Bob, DisplayName = "Bob" } } } },
                    Folder("Sub", "IPF.Note", Notes(1))),
                Folder(people, "IPF.Contact", new[] { new { MessageClass = "IPM.Contact",
                    NameInfo = new { GivenName = "Dana", Surname = "Reed", DisplayName = "Dana Reed" }, ProfessionalInfo = new { CompanyName = "Contoso" },
                    ElectronicAddresses = new { Email1 = new { EmailAddress = "dana@contoso.test" } }, Telephones = new { MobileTelephoneNumber = "+1 555 0100" } } }),
                Folder(cal, "IPF.Appointment", new[] { new { MessageClass = "IPM.Appointment", Subject = "review", Location = "Room 4", StartDate = Start, EndDate = Start.AddHours(1) } }),
                Folder(todo, "IPF.Task", new[] { new { MessageClass = "IPM.Task", Subject = "report", Status = "InProgress", PercentComplete = 40, StartDate = Start, DueDate = Start.AddDays(2) } }));

            // No type reports an error.
            Assert.Empty(Migrate(jobId, Mapping(path)));

            string topId = MailFolder(top), error = null;
            var message = Mail.ConvertMimeToMapi(Mail.GetMimeContent(User, Assert.Single(Mail.GetMailItemList(User, topId, ref error)).MessageId, ref error).MimeBytes, ref error);
            Assert.Equal(("hello", "hi", TestEnv.Bob), (message.Subject, message.Body.Trim(), Assert.Single(message.Recipients).EmailAddress));
            Assert.Equal(new[] { "note1" }, Subjects(MailFolder("Sub", topId)));

            var contacts = new ContactOprations(TestEnv.Tokens(), TestEnv.Logger(), null);
            var contact = Assert.Single(contacts.GetContactItemsList(ref error, User, contacts.GetContactFolders(ref error, User).Single(f => f.displayName == people).id));
            Assert.Equal(("Dana Reed", "Dana", "Reed", "Contoso"), (contact.displayName, contact.givenName, contact.surname, contact.companyName));
            Assert.Equal("dana@contoso.test", Assert.Single(contact.emailAddresses).address);
            Assert.Equal("+1 555 0100", Assert.Single(contact.phones).Number);

            var calendar = new CalendarOperations(TestEnv.Tokens(), TestEnv.Logger(), null);
            var events = calendar.GetCalendarEventsItem(User, calendar.GetFolders(ref error, User, null).Single(f => f.DisplayName == cal).Id, ref error);
            var appointment = calendar.getEventContent(User, Assert.Single(events).Id, ref error);
            Assert.Equal(("review", "Room 4", Start), (appointment.Subject, appointment.Location, appointment.Start.ToUniversalTime()));

            var tasks = new TaskOperations(TestEnv.Tokens(), TestEnv.Logger(), null);
            var listed = Assert.Single(tasks.GetTaskItemsList(User, tasks.GetFolders(ref error, User, null).Single(f => f.DisplayName == todo).Id, out error));
            var task = tasks.GetTaskContent(User, listed.Id, out error);
            Assert.Equal(("report", TaskStatus.InProgress, 40d), (task.Subject, task.Status, task.PercentComplete));

            // Five items in all: the top mail, note1 in Sub, the contact, the appointment and the
            // task. All five migrate, which gives 100 percent.
            Assert.Equal((5, 5, 100), Progress(jobId, path));
        }

        [Fact]
        public void Ost_MigratesThroughOstReaders()
        {
            string top = TestEnv.Unique("ost"), people = TestEnv.Unique("ostpeople");
            // The SO signature makes Detect report Ost, so the OST readers are used.
            string path = Store("SO", Folder(top, "IPF.Note", Notes(2)),
                Folder(people, "IPF.Contact", new[] { new { MessageClass = "IPM.Contact", NameInfo = new { DisplayName = "Eli" } } }));

            Assert.Empty(Migrate(TestEnv.Unique("job"), Mapping(path)));

            Assert.Equal(new[] { "note1", "note2" }, Subjects(MailFolder(top)));
            var contacts = new ContactOprations(TestEnv.Tokens(), TestEnv.Logger(), null);
            string error = null;
            Assert.Equal("Eli", Assert.Single(contacts.GetContactItemsList(ref error, User, contacts.GetContactFolders(ref error, User).Single(f => f.displayName == people).id)).displayName);
        }

        [Theory]
        [InlineData("!BDN0000SM\n{}", OutlookFileType.Pst)]
        [InlineData("!BDN0000SO\n{}", OutlookFileType.Ost)]
        [InlineData("!BDN0000SX\n{}", OutlookFileType.Unknown)]
        [InlineData("From: someone\r\nSubject: not a store", OutlookFileType.Unknown)]
        [InlineData("!BDN", OutlookFileType.Unknown)]
        [InlineData(null, OutlookFileType.Unknown)]
        public void Detect_TellsPstOstAndUnknownByHeader(string content, OutlookFileType expected)
        {
            string path = Path.Combine(Path.GetTempPath(), TestEnv.Unique("detect") + ".pst");
            // In the null case no file is written, and a missing file counts as Unknown.
            if (content != null) File.WriteAllText(path, content);
            Assert.Equal(expected, OutlookFileDetector.Detect(path, TestEnv.Logger()));
        }

        /// <summary>The real mail destination; after its first upload the job's execution state is set to Stopped.</summary>
        class StopAfterFirstUpload : IMailDestination
        {
            readonly MailOperations m_mail = new MailOperations(TestEnv.Tokens(), TestEnv.Logger(), null);
            readonly string m_jobId;
            public StopAfterFirstUpload(string jobId) { m_jobId = jobId; }
            public List<MailFolder> GetFolders(ref string error, string userId, string folderId = null) => m_mail.GetFolders(ref error, userId, folderId);
            public string CreateFolder(string name, string parentId, string userId, ref string error) => m_mail.CreateFolder(name, parentId, userId, ref error);
            public void SetUser(UserContext user) => m_mail.SetUser(user);
            public bool UploadMapiMail(MapiMessage mapi, string folderId, string userId, ref string error)
            {
                bool done = m_mail.UploadMapiMail(mapi, folderId, userId, ref error);
                // Set after every upload, so the walk ends before the following item is read.
                new JsonWriter<JobExecutionStateModel>(PathHelper.GetExecutionStateFilePath(m_jobId)).Update(s => s.Status = JobExecutionStateEnum.Stopped);
                return done;
            }
        }

        [Fact]
        public void StoppedState_EndsWalkBeforeNextItem_ProgressKeepsPartialPercent()
        {
            string jobId = TestEnv.Unique("job"), top = TestEnv.Unique("stop");
            string path = Store("SM", Folder(top, "IPF.Note", Notes(3)));

            // A stop is not an error, so the returned list is still empty.
            Assert.Empty(Migrate(jobId, Mapping(path), mailDest: new StopAfterFirstUpload(jobId)));

            Assert.Equal(new[] { "note1" }, Subjects(MailFolder(top)));
            // Total 3, migrated 1; the percentage truncates, so 1 * 100 / 3 = 33.3 gives 33.
            Assert.Equal((3, 1, 33), Progress(jobId, path));
        }

        [Fact]
        public void Trial_MigratesAtMostTenItemsAFolder()
        {
            string jobId = TestEnv.Unique("job"), top = TestEnv.Unique("trial");
            string path = Store("SM", Folder(top, "IPF.Note", Notes(12), Folder("Sub", "IPF.Note", Notes(2, "sub"))));

            // isDemo limits each folder to ten items.
            Assert.Empty(Migrate(jobId, Mapping(path), isDemo: true));

            string topId = MailFolder(top);
            Assert.Equal(10, Subjects(topId).Count);
            Assert.Equal(2, Subjects(MailFolder("Sub", topId)).Count);
            // The total counts all 14 items and the migrated count is 10 + 2 = 12, so 12 * 100 /
            // 14 = 85.7 gives 85.
            Assert.Equal((14, 12, 85), Progress(jobId, path));
        }

        [Fact]
        public void OnlySelectedFoldersMigrate_ChildOfUnselectedParentAtTop()
        {
            string jobId = TestEnv.Unique("job"), top = TestEnv.Unique("sel"), a = TestEnv.Unique("a"), b = TestEnv.Unique("b"), people = TestEnv.Unique("selpeople");
            string path = Store("SM",
                Folder(top, "IPF.Note", Notes(1), Folder(a, "IPF.Note", Notes(2)), Folder(b, "IPF.Note", Notes(1))),
                Folder(people, "IPF.Contact", new[] { new { MessageClass = "IPM.Contact", NameInfo = new { DisplayName = "Fay" } } }));

            // The selection is a parent/child path in upper case. Matching ignores case and picks
            // only folder a.
            Assert.Empty(Migrate(jobId, Mapping(path, null, (top + "/" + a).ToUpperInvariant())));

            // Neither the unselected parent nor its sibling is created; folder a lands at the top
            // level instead.
            Assert.Null(MailFolder(top));
            Assert.Null(MailFolder(b));
            Assert.Equal(new[] { "note1", "note2" }, Subjects(MailFolder(a)));
            string error = null;
            // The contacts folder is not selected either, so it is never created.
            Assert.DoesNotContain(new ContactOprations(TestEnv.Tokens(), TestEnv.Logger(), null).GetContactFolders(ref error, User), f => f.displayName == people);
            // Only the two notes in folder a count toward the total.
            Assert.Equal((2, 2, 100), Progress(jobId, path));
        }

        [Fact]
        public void UnreadableItem_CountsAsFailed_OthersStillMigrate()
        {
            string jobId = TestEnv.Unique("job"), top = TestEnv.Unique("broken");
            // The first item's ClientSubmitTime cannot be read as a date, so that item fails while
            // the second still migrates.
            string path = Store("SM", Folder(top, "IPF.Note", new object[] { new { Subject = "bad", ClientSubmitTime = "not a date" }, new { Subject = "good" } }));

            // Failures are reported once per type, with the count of failed items.
            Assert.Equal(new[] { "1 Mail item(s) failed to migrate" }, Migrate(jobId, Mapping(path)));

            Assert.Equal(new[] { "good" }, Subjects(MailFolder(top)));
            // The failed item counts toward the total but not as migrated: 1 of 2, or 50 percent.
            Assert.Equal((2, 1, 50), Progress(jobId, path));
        }
    }
}
