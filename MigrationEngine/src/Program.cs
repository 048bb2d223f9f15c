/*
 * Runs a command-line job that copies mail, contacts, calendar items and tasks from local PST or
 * OST files into destination mailboxes, then records the outcome. Main starts an XML session,
 * loads the job JSON, decrypts its credentials and hands off to RunMigration. RunMigration resets
 * progress files, marks the job Running and loops over user mappings through ProcessMappings. Each
 * mapping passes a license gate, a stop check and a destination-user lookup. MigrateAllTypes then
 * opens the file once and runs the four item migrations in a fixed order against one shared
 * progress coordinator. Statuses roll up from item type to mapping to job, and FinalizeJobState
 * writes the result to the execution state file, the job metadata and the session; early exits and
 * failures also close the session through EndSession.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using LicenseApi;
using Aspose.Email; 
using MOCommunicator;
using CommonAPI;
using OFCommunicator;
using LocalOprations;
using CommonAPI.PstToO365;
using LocalOprations.PstToO365;
using ProcessComPst2O365Job=CommonAPI.PstToO365;
using ProcessComPst2O365JobMethod = LocalOprations.PstToO365;
using OutlookFileMigration;
using Aspose.Email.Storage.Pst;


namespace MigrationEngine
{
    /// <summary>
    /// All members are static, so the license result that ProcessMappings stores in m_isDemo
    /// reaches MigrateAllTypes without being passed as an argument.
    /// </summary>
    internal class Program
    {
        /// <summary>
        /// Holds the status returned by the license controller, copied from the local result in
        /// ProcessMappings.
        /// </summary>
        private static LicenseApi.ToolVersion m_licStatus;
        /// <summary>
        /// Passed together with m_ToolIndex to the LicenseController constructor.
        /// </summary>
        static string m_strToolName = "Solrevo Import PST to Office 365 ";
        /// <summary>
        /// Used with m_ModuleIndex in GetItemStatusOnAddItem, which runs only under a Full license.
        /// </summary>
        static string m_ModuleName = "Solrevo Import PST to Office 365";
        static int m_ToolIndex = 24;
        static int m_ModuleIndex = 24;
        /// <summary>
        /// Passed as the last argument to each item migration's Initialize. It becomes true for
        /// Trial and false for Full, and any other status leaves it as it was.
        /// </summary>
        static bool m_isDemo = false;
        public  static void Main(string[] args)
        {
            // Sets the email library's license before any PST is opened in MigrateAllTypes.
            SetAsposeLic();
            Console.WriteLine("Migration Engine Started");

            // GetArgument returns null when --jobId is absent or is the last argument, and that
            // null is handed to the session service unchanged.
            var sessionService = new XmlSessionService(GetArgument(args, "--jobId"));
            // The session starts before the job file is read, so a bad job file can still be
            // closed out as Failed under this session id.
            string sessionId = sessionService.StartSession();

            try
            {
                var job = LoadAndValidateJob(args, sessionService, sessionId);
                // A null job means LoadAndValidateJob has already ended the session as Failed, so
                // Main only needs to exit.
                if (job == null) return;

                // One logger per job id is created here and passed down through every mapping and
                // every item migration.
                var logger = new LogGenerator("pst_to_o365",job.Id);
                RunMigration(job, sessionService, sessionId,logger);
            }
            catch (Exception ex)
            {
                // Catches exceptions that escape job loading or logger creation, such as an I/O
                // error from reading the job file; RunMigration handles its own exceptions.
                string msg = "Unexpected error: " + ex.Message;
                Console.WriteLine(msg);
                EndSession(sessionService, sessionId, msg);
            }
        }

        // ── Load & validate job ──────────────────────────────────
        static Job LoadAndValidateJob(
            string[] args,
            XmlSessionService sessionService,
            string sessionId)
        {
            // The path comes from --file. A missing path, a whitespace path and a path to a
            // nonexistent file all abort with the same message.
            string jobFile = GetArgument(args, "--file");

            if (string.IsNullOrWhiteSpace(jobFile) || !File.Exists(jobFile))
                return AbortWithError(sessionService, sessionId,
                    "Invalid or missing job file");

            // The whole file is read at once; a file that holds only spaces or newlines counts as
            // empty.
            string json = File.ReadAllText(jobFile);
            if (string.IsNullOrWhiteSpace(json))
                return AbortWithError(sessionService, sessionId,
                    "Job file is empty");

            Job job;
            try
            {
                // Case-insensitive matching lets camelCase or PascalCase JSON keys fill the Job
                // properties.
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                job = JsonSerializer.Deserialize<Job>(json, options);
            }
            catch (JsonException ex)
            {
                // Only JsonException is caught here, and it ends the session as Failed with the
                // parser message. Other exceptions rise to Main's handler.
                return AbortWithError(sessionService, sessionId,
                    "Failed to parse job file: " + ex.Message);
            }

            // Deserialize returns null when the JSON text is the literal null, which would
            // otherwise fail later on the credential check.
            if (job == null)
                return AbortWithError(sessionService, sessionId,
                    "Deserialized job is null");

            // The token handler needs these credentials later, so a job without them stops here
            // instead of failing inside the mapping loop.
            if (job.DestinationCredential == null)
                return AbortWithError(sessionService, sessionId,
                    "Job is missing destination credentials");

            // The job object handed to each item migration now carries the current session id.
            job.SessionId = sessionId;
            try
            {
                // The three stored values are replaced in place by the results of
                // DpapiEncryption.Decrypt. If any one call throws, the job is rejected and the
                // session ends as Failed with that error text.
                job.DestinationCredential.TenantId = DpapiEncryption.Decrypt(job.DestinationCredential.TenantId);
                job.DestinationCredential.ClientId = DpapiEncryption.Decrypt(job.DestinationCredential.ClientId);
                job.DestinationCredential.ClientSecret = DpapiEncryption.Decrypt(job.DestinationCredential.ClientSecret);
            }
            catch (Exception ex)
            {
                return AbortWithError(sessionService, sessionId,
                    "Failed to decrypt credentials: " + ex.Message);
            }

            // The returned job has the current session id and decrypted credentials; its mapping
            // list has not been checked yet.
            return job;
        }

        // ── Run migration ────────────────────────────────────────
        static void RunMigration(
            Job job,
            XmlSessionService sessionService,
            string sessionId,
            LogGenerator logger)
        {
                //
                // ─────────────────────────────────────────
                // Guard — no mappings
                // ─────────────────────────────────────────
                //
            try
                {
                    // A null or empty mapping list ends the session before any progress,
                    // execution-state or metadata file is touched.
                    if (job.UserMappingList == null || !job.UserMappingList.Any())
                    {
                        logger.WriteLog("No user mappings found",127, "RunMigration");
                        EndSession(sessionService, sessionId, "No user mappings found");
                        return;
                    }

                    //
                    // ─────────────────────────────────────────
                    // Initialize job state
                    // ─────────────────────────────────────────
                    //
                    InitializeJobState(job);

                    //
                    // ─────────────────────────────────────────
                    // Infrastructure
                    // ─────────────────────────────────────────
                    //
                    var ctrl = new ProcessComPst2O365JobMethod.ExecutionController(null,job.Id);

                    // Built once and shared by all mappings, so every user lookup and item
                    // migration takes its token from this one handler.
                    var tokenHandler = new MOCommunicator.TokkenHandler(
                        job.DestinationCredential.TenantId,
                        job.DestinationCredential.ClientId,
                        job.DestinationCredential.ClientSecret,
                        logger
                    );
                    // This progress writer and the mapping writer are shared across the whole
                    // loop. The writer created in InitializeJobState is a separate instance used
                    // only for the reset.
                    var progressWriter = new FileProgressWriter(job.Id);
                    var mappingWriter = new SessionFileMappingWriter(job.Id, sessionId);
                    // Seeding runs before the loop, which later updates mapping entries by source
                    // path.
                    mappingWriter.Seed(job.UserMappingList);

                    //
                    // ─────────────────────────────────────────
                    // Loop over all user mappings
                    // ─────────────────────────────────────────
                    //
                    var finalStatus = ProcessMappings(job, ctrl, tokenHandler,
                                                  logger, progressWriter, mappingWriter,
                                                  out var errors);

                    //
                    // ─────────────────────────────────────────
                    // Finalize job state
                    // ─────────────────────────────────────────
                    //
                    FinalizeJobState(job, ctrl, finalStatus, errors,
                                     sessionService, sessionId);
                
                }
                catch (Exception ex)
                {
                    // Any exception from setup, the loop or finalizing ends up here. The session
                    // is then ended as Failed with the exception message as its remark.
                    string msg = "[FATAL][RunMigration] " + ex.Message;
                    logger?.WriteLog(msg, 155, "RunMigration");
                    Console.WriteLine(msg);
                    EndSession(sessionService, sessionId,
                        "Failed", ex.Message);
                }
            }
        


        // ─────────────────────────────────────────
        // INITIALIZE JOB STATE
        // Called once before looping starts
        // ─────────────────────────────────────────
        static void InitializeJobState(Job job)
        {
            try
            {
                // 1. Clean old run data
                var progressWriter = new FileProgressWriter(job.Id);
                // Clearing statuses first keeps the states and percentages of an earlier run of
                // the same job id from carrying over into this one.
                progressWriter.ResetFileStatuses();

                // 2. Execution state → Running
                UpdateExecutionState(job.Id, p =>
                {
                    p.Status = JobExecutionStateEnum.Running;
                    p.LastUpdated = DateTime.UtcNow;
                });

                // 3. Job metadata → Running + timestamp
                UpdateJobMetadata(job.Id, state =>
                {
                    // The live job is found by id. If it is absent, only a console message is
                    // written and no entry changes.
                    var liveJob = state.LiveJobs.FirstOrDefault(x=>x.Id==job.Id);

                    if (liveJob != null)
                    {
                        liveJob.Status = "Running";
                        liveJob.LastRun = DateTime.UtcNow;
                    }
                    else
                    {
                        Console.WriteLine("not found any live Jobs");
                    }
                });

              
            }
            catch (Exception ex)
            {
                // Never block migration over a state write failure
                Console.WriteLine("[WARN][InitializeJobState] " + ex.Message);
            }
        }


        // ─────────────────────────────────────────
        // FINALIZE JOB STATE
        // Called once after all mappings are done
        // ─────────────────────────────────────────
        static void FinalizeJobState(
            Job job,
            ExecutionController ctrl,
            MigrationStatus finalStatus,
            List<string> errors,
            XmlSessionService sessionService,
            string sessionId)
        {
            string remark;
            // Maps the rolled-up result to a console label and to the enum stored in both state
            // files; for example, Stopped becomes Paused.
            var (executionStatus, stateEnum) = ResolveExecutionState(finalStatus);

            UpdateExecutionState(job.Id, p =>
            {
                p.Status = stateEnum;
                p.LastUpdated = DateTime.UtcNow;
            });


            UpdateJobMetadata(job.Id, meta =>
            {
                var entry = meta.LiveJobs.FirstOrDefault(x=>x.Id==job.Id);
                if (entry != null)
                {
                    // The metadata Status string is the enum name, so a stopped job reads Paused
                    // here while the session gets Stopped.
                    entry.Status = stateEnum.ToString();
                    entry.LastRun = DateTime.UtcNow;
                    
                }
            });
            // ── Remark ───────────────────────────────────────────────
            string errorSummary = errors.Any()
               ? string.Join("\n", errors.Select((e, i) => $"  {i + 1}. {e}"))
               : null;

            // errorSummary numbers each error from 1; for example, errors "a" and "b" give "  1.
            // a\n  2. b". With no errors it stays null.
            switch (finalStatus)
            {
                case MigrationStatus.Completed:
                    // A Completed job ends with no remark, so errors collected while the status
                    // stayed Completed do not appear in the session.
                    remark = null;
                    break;
                case MigrationStatus.Stopped:
                    // When the job stopped with no errors, the second line of the remark reads
                    // None.
                    remark = $"Job stopped at {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC." +
                        $"\n{errorSummary ?? "None"}";
                    break;
                case MigrationStatus.Failed:
                    // With no errors, the null summary interpolates as an empty string, which
                    // leaves only the timestamp line.
                    remark = $"Job failed at {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC.\n" +
                             $"{errorSummary}";
                    break;
                default:
                    remark = $"Unknown status at {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC.";
                    break;
            }

            // The session status is the MigrationStatus name (Completed, Stopped or Failed), not
            // the execution-state enum.
            EndSession(sessionService, sessionId, finalStatus.ToString(), remark);
            Console.WriteLine($"Job finalized — status: {executionStatus}" );
        }


        // ─────────────────────────────────────────
        // LOOP — Process all user mappings
        // ─────────────────────────────────────────
        static MigrationStatus ProcessMappings(
            Job job,
            ExecutionController ctrl,
            MOCommunicator.TokkenHandler tokenHandler,
            LogGenerator logger,
            FileProgressWriter progressWriter,
            SessionFileMappingWriter mappingWriter,
            out List<string> errors)
        {
            // Starts as Completed. A Failed mapping lowers it, and a Stopped one ends the loop, so
            // a stop that follows a failure makes the job Stopped.
            MigrationStatus finalStatus = MigrationStatus.Completed;
            errors = new List<string>();
            LicenseApi.LicenseController objlicCont = new LicenseApi.LicenseController(m_ToolIndex, m_strToolName);

            // The license status is read once per run, and every mapping below is gated on this
            // single value.
            LicenseApi.ToolVersion m_licstatus = objlicCont.GetLicenceStatus(15);
            // ctrl = execution controller

            m_licStatus = m_licstatus;

            // A Demo status fails the whole job before any mapping is touched, and its error
            // appears in the final remark.
            if (m_licstatus == LicenseApi.ToolVersion.Demo)
            {
                errors.Add("Demo is Expired");
                return MigrationStatus.Failed;


            }
            else if (m_licstatus == LicenseApi.ToolVersion.Trial)
            {
                m_isDemo = true;
            }
            else if (m_licstatus == LicenseApi.ToolVersion.Full)
            {
                m_isDemo = false;

            }




            foreach (var mapping in job.UserMappingList)
            {
                Console.WriteLine("------------------------------------------------");
                // Null-conditional access lets this read run before the validity check without
                // throwing.
                var sourcePath = mapping?.SourceUser?.UserId; // PST/OST surchPath

                // A mapping missing either side is skipped without adding an error and without
                // updating the session mapping.
                if (mapping?.SourceUser == null || mapping.DestinationUser == null)
                {
                    Console.WriteLine("Skipping invalid mapping");
                    continue;
                }
                FileIdHelper fileIdHelper = new FileIdHelper();
                // The key from GetKey is what both license checks below track for this file.
                string itemId = fileIdHelper.GetKey(sourcePath);


                // Under Trial, the first valid mapping saves its key when none is stored yet. A
                // later mapping with a different key is skipped without an error, while a rerun on
                // the same file still matches.
                if (m_licstatus == LicenseApi.ToolVersion.Trial)
                {
                    string userId = DemoUserTrack.DemoUserIdMailRetrive();
                    if (string.IsNullOrEmpty(userId))
                    {
                        DemoUserTrack.DemoUserIDMailSave(itemId);

                    }
                    else
                    {
                        if (userId != itemId)
                        {
                            continue;   // only first PST is allowed
                        }
                    }

                }




                // Under Full, each file key is offered to the license controller. LimitExceed
                // skips the mapping and records an error but leaves finalStatus unchanged.
                if (m_licstatus == LicenseApi.ToolVersion.Full)
                {
                    string strRetMessage = "";
                    var itemStatus = objlicCont.GetItemStatusOnAddItem(m_ModuleIndex, m_ModuleName, itemId, ref strRetMessage);
                    if (itemStatus == LicenseApi.ItemStatus.LimitExceed)
                    {
                        errors.Add("license limit is exceeded");
                        logger.WriteLog("Error :" + strRetMessage, 317, "ProcessMappings");
                        continue;
                    }

                }


                // The controller's state is refreshed before ShouldStop is read.
                ctrl.CheckExecutionState();

                // A stop found here marks only the current mapping as Stopped; the later mappings
                // in the list are left untouched.
                if (ctrl.ShouldStop())
                {
                    Console.WriteLine("Job stopped by user.");
                    finalStatus = MigrationStatus.Stopped;

                    mappingWriter.UpdateMapping(mapping.SourceUser.UserId, m =>
                    {
                        m.Remark = $"Stopped by user at {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC";
                        m.status = CommonAPI.StatusEnum.Stopped;
                    });

                    break;
                }

                var result = ProcessSingleMapping(job, mapping, ctrl,
                                                  tokenHandler, logger,
                                                  mappingWriter,progressWriter,out var error);

                ctrl.CheckExecutionState();

                // An error string is kept even when the mapping finished Completed, for example
                // one that the token call set.
                if (!string.IsNullOrEmpty(error))
                    errors.Add(error);

                // Stopped ends the loop, while Failed only marks the job and moves on to the next
                // mapping.
                if (result == MigrationStatus.Stopped)
                {
                    finalStatus = MigrationStatus.Stopped;
                    break;
                }

                if (result == MigrationStatus.Failed)
                    finalStatus = MigrationStatus.Failed;
            }

            return finalStatus;
        }


        // ─────────────────────────────────────────
        // PROCESS — Single user mapping
        // ─────────────────────────────────────────
        static MigrationStatus ProcessSingleMapping(
            Job job,
            UserMapping mapping,
            ExecutionController ctrl,
            MOCommunicator.TokkenHandler tokenHandler,
            LogGenerator logger,
            SessionFileMappingWriter mappingWriter,
            FileProgressWriter progressWriter,
            out string error)
        {
            // error starts null and may be set through ref by GetToken or UserExists. It is
            // replaced only when the user is missing or a migration error occurs.
            error = null;
            string migrationError=null;
            MigrationStatus status = MigrationStatus.Completed;

            var sourcePath = mapping.SourceUser.UserId;
            var destEmail = mapping.DestinationUser.UserId;

            // The finally block writes the file's terminal status from status, so each exit path
            // must set status before it returns.
            try
            {
                // Mark as Syncing
                MarkUserSyncing(progressWriter, sourcePath, destEmail);

                // Destination exists check
                if (!new MOCommunicator.UserOperations(logger)
                        .UserExists(destEmail,tokenHandler.GetToken(ref error), ref error))
                {
                    mappingWriter.UpdateMapping(sourcePath, m =>
                    {
                        m.status = CommonAPI.StatusEnum.Failed;
                        m.Remark = "This User Not Found Error";
                    });
                    // Needed because finally reads status; without this line, a missing user would
                    // leave the file marked Completed.
                    status = MigrationStatus.Failed;
                    error = $"User '{destEmail}': Not Found";
                    return MigrationStatus.Failed;
                }

                // Migrate all types for this file
                status = MigrateAllTypes(job, mapping, ctrl,
                                         tokenHandler, logger, progressWriter,out  migrationError);
               
                Console.WriteLine($"[{status}] {destEmail}");

                // The prefix names the user; for example, a result reads "User 'x': Mail: timeout
                // | Tasks: denied".
                if (!string.IsNullOrEmpty(migrationError))
                    error = $"User '{destEmail}': {migrationError}";

                // Update session mapping to terminal status
                mappingWriter.UpdateMapping(sourcePath, m =>
                {
                    // Any status other than Completed or Stopped is recorded as Failed.
                    m.status = status == MigrationStatus.Completed ? CommonAPI.StatusEnum.Completed : status == MigrationStatus.Stopped ? CommonAPI.StatusEnum.Stopped : CommonAPI.StatusEnum.Failed;
                    // With no migration error the remark is a completion timestamp, even when the
                    // status is Stopped.
                    m.Remark = string.IsNullOrEmpty(migrationError) ? $"Completed at {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC" : migrationError;
                });
                return status;
            }
            catch (Exception ex)
            {
                // Set so that the finally block marks the file as Error instead of keeping the
                // Completed default.
                status = MigrationStatus.Failed;
                mappingWriter.UpdateMapping(sourcePath, m =>
                {
                    m.status = CommonAPI.StatusEnum.Failed;
                    m.Remark = $" Job Failed at {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC due to {ex.Message}";
                });
                logger.WriteLog($"[ERROR] User {destEmail}: {ex.Message}", 411, "ProcessSingleMapping");
                Console.WriteLine($"Migration failed for {destEmail}: {ex.Message}");
                // On this path the out error keeps whatever GetToken or UserExists left, because
                // the exception text goes only to the log, the console and the mapping remark.
                return MigrationStatus.Failed;
            }
            finally
            {
                // Runs on every exit from the method, after the session mapping update, and turns
                // status into the progress file's text.
                MarkUserFileStatus(progressWriter, sourcePath, status);

            }
        }

        /// <summary>
        /// Returns Failed early when counting totals, detecting the file type or opening storage
        /// fails. Otherwise it runs each enabled item type and merges their statuses.
        /// </summary>
        static MigrationStatus MigrateAllTypes(
    Job job,
    UserMapping mapping,
    ExecutionController ctrl,
    MOCommunicator.TokkenHandler tokenHandler,
    LogGenerator logger,
    FileProgressWriter progressWriter,
    out string error)
        {
            var sourcePath = mapping.SourceUser.UserId;

            // ── ProgressCoordinator ───────────────────
            // One instance per user, shared by all four migration classes.

            var progressCtrl = new ProgressCoordinator(
                progressWriter,
                sourcePath,
                mapping.SelectedFolders,
                mapping.filterAllFolderSelected);

            // error stays null on full success. Failures of individual types are collected in
            // errors and joined at the end.
            error = null;
            var errors = new List<string>();
            try
            {
                // Totals are counted before any reader runs, so the shared coordinator can compute
                // percentages. If counting fails, the method returns Failed with the reason in error.
                progressCtrl.CountAndSetTotal(); // count first , stats store
            }
            catch (Exception ex)
            {
                logger.WriteLog($"[ERROR][CountAndSetTotal] {ex.Message}",443, "MigrateAllTypes");
                error = ex.Message;
                return MigrationStatus.Failed;
            }

            // Detection runs after counting, so an unreadable file can fail at either step, each
            // with a different message.
            var filetype = OutlookFileDetector.Detect(sourcePath, logger);
            if (filetype == OutlookFileType.Unknown)
            {
                error = $"File is not a valid PST or OST: {sourcePath}";
                logger.WriteLog($"[ERROR] {error}",454, "MigrateAllTypes");
                return MigrationStatus.Failed;
            }
            // isOst selects between the PST and OST reader for each item type below.
            var isOst = filetype == OutlookFileType.Ost;

            // A type whose flag is off keeps Completed, so it does not pull down the merged
            // result.
            var mailStatus = MigrationStatus.Completed;
            var contactStatus = MigrationStatus.Completed;
            var calendarStatus = MigrationStatus.Completed;
            var taskStatus = MigrationStatus.Completed;
            // Comparing each flag with true means any value other than true skips that type.
            var jobfilter = new JobToFilterOpt(job);
            try
            {
                // A single storage object is opened and shared by all four readers. The using
                // declaration disposes it when the try block exits, after Tasks.
                using var storage = PersonalStorage.FromFile(sourcePath, false);

                // ── MAIL ──────────────────────────────
                
                if (jobfilter.MigrateEmails == true)
                {
                    // If a stop has been requested, this type is marked Stopped and does not run.
                    if (!ctrl.ShouldStop())
                    {
                        try
                        {
                            IMailSource mailSource = !isOst
                                ? new PstMailReader(storage, logger)
                                : new OstMailReader(storage, logger);
                            IMailDestination mailDest = new MOCommunicator.MailOperations(tokenHandler, logger, ctrl);

                            // Initialize performs the copy for this type and receives m_isDemo,
                            // which carries the Trial license state.
                            new MailMigration(progressCtrl).Initialize(
                                job,
                                mailSource,
                                mailDest,
                                ItemTypeEnum.Mail,
                                mapping,
                                ctrl,
                                logger, m_isDemo);

                            // Reached only when Initialize returns without throwing.
                            Console.WriteLine("[Mail] Completed");
                        }
                        catch (Exception ex)
                        {
                            logger.WriteLog($"[ERROR][Mail] {ex.Message}",497, "MigrateAllTypes");
                            errors.Add($"Mail: {ex.Message}");
                            mailStatus = MigrationStatus.Failed;
                            // Mail failure does not block Contact/Calendar/Task
                        }
                    }
                    else
                    {
                        mailStatus = MigrationStatus.Stopped;
                    }
                }
                // ── CONTACTS ──────────────────────────
                

                if (jobfilter.MigrateContacts == true)
                {
                    // Same pattern as Mail: a stop marks the type Stopped, and an exception fails
                    // only Contacts.
                    if (!ctrl.ShouldStop())
                    {
                        try
                        {
                            IContactSource contactSource = !isOst
                                ? new PstContactReader(storage, logger)
                                : new OstContactReader(storage, logger);
                            IContactDestination contactDest = new MOCommunicator.ContactOprations(tokenHandler, logger, ctrl);

                            new O365MigrationEngine.ContactMigration(progressCtrl).Initialize(
                                job,
                                contactSource,
                                contactDest,
                                ItemTypeEnum.Contact,
                                mapping,
                                ctrl,
                                logger, m_isDemo);

                            Console.WriteLine("[Contacts] Completed");
                        }
                        catch (Exception ex)
                        {
                            logger.WriteLog($"[ERROR][Contacts] {ex.Message}",522, "MigrateAllTypes");
                            errors.Add($"Contacts: {ex.Message}");
                            contactStatus = MigrationStatus.Failed;
                        }
                    }
                    else
                    {
                        contactStatus = MigrationStatus.Stopped;
                    }
                }
                // ── CALENDAR ──────────────────────────
                
                if (jobfilter.MigrateCalendarEvents == true)
                {
                    // A Calendar failure or stop is recorded in calendarStatus only; Tasks still
                    // run unless a stop is requested.
                    if (!ctrl.ShouldStop())
                    {
                        try
                        {
                            ICalendarSource calendarSource = !isOst
                                ? new PstCalendarReader(storage, logger)
                                : new OstCalendarReader(storage, logger);
                            ICalendarDestination calendarDest = new MOCommunicator.CalendarOperations(tokenHandler, logger, ctrl);

                            new CalendarMigration(progressCtrl).Initialize(
                                job,
                                calendarSource,
                                calendarDest,
                                ItemTypeEnum.Calendar,
                                mapping,
                                ctrl,
                                logger, m_isDemo);

                            Console.WriteLine("[Calendar] Completed");
                        }
                        catch (Exception ex)
                        {
                            logger.WriteLog($"[ERROR][Calendar] {ex.Message}",550, "MigrateAllTypes");
                            errors.Add($"Calendar: {ex.Message}");
                            calendarStatus = MigrationStatus.Failed;
                        }
                    }
                    else
                    {
                        calendarStatus = MigrationStatus.Stopped;
                    }
                }

                // ── TASKS ─────────────────────────────
              

                if (jobfilter.MigrateTasks == true)
                {
                    // Tasks run last, so a stop requested during any earlier type marks Tasks as
                    // Stopped.
                    if (!ctrl.ShouldStop())
                    {
                        try
                        {

                            ITaskSource taskSource = !isOst
                                ? new PstTaskReader(storage, logger)
                                : new OstTaskReader(storage, logger);
                            ITaskDestination taskDest = new MOCommunicator.TaskOperations(tokenHandler, logger, ctrl);

                            new TaskMigration(progressCtrl).Initialize(
                                job,
                                taskSource,
                                taskDest,
                                ItemTypeEnum.Task,
                                mapping,
                                ctrl,
                                logger, m_isDemo);

                            Console.WriteLine("[Tasks] Completed");
                        }
                        catch (Exception ex)
                        {
                            logger.WriteLog($"[ERROR][Tasks] {ex.Message}",577, "MigrateAllTypes");
                            errors.Add($"Tasks: {ex.Message}");
                            taskStatus = MigrationStatus.Failed;
                        }
                    }
                    else
                    {
                        taskStatus = MigrationStatus.Stopped;
                    }
                }

            }
            catch (Exception ex)
            {
                // Reached mainly when the file cannot be opened, since each type catches its own
                // errors. Any entries already collected in errors are dropped in favour of this
                // message.
                logger.WriteLog($"[ERROR][Storage Crash] {ex.Message}\n{ex.StackTrace}",589, "MigrateAllTypes");

                error = $"{(isOst ? "OST" : "PST")} file could not be opened or crashed: {ex.Message}";

                return MigrationStatus.Failed;
            }



            // Type errors are joined with " | "; for example, "Mail: timeout | Tasks: denied".
            if (errors.Any())
                error = string.Join(" | ", errors);

            // For example, Failed, Completed, Stopped, Completed yields Stopped.
            return ResolveWorstStatus(mailStatus, contactStatus,
                                      calendarStatus, taskStatus);
        }

        // If any type was stopped → session = Stopped
        // If any type failed     → session = Failed
        // If all completed       → session = Completed
        static MigrationStatus ResolveWorstStatus(
            params MigrationStatus[] statuses)
        {
            // The order of these checks sets the precedence: Stopped is tested first, so a run
            // that was both stopped and failed reports Stopped.
            if (statuses.Any(s => s == MigrationStatus.Stopped))
                return MigrationStatus.Stopped;

            if (statuses.Any(s => s == MigrationStatus.Failed))
                return MigrationStatus.Failed;

            return MigrationStatus.Completed;
        }


        //
        // ─────────────────────────────────────────
        // HELPERS
        // ─────────────────────────────────────────
        //
        static (string status, JobExecutionStateEnum stateEnum) ResolveExecutionState(MigrationStatus status)
        {
            // Failed maps to the Unknown enum, and any unlisted value also yields Unknown.
            switch (status)
            {
                case MigrationStatus.Stopped:
                    return ("Stopped", JobExecutionStateEnum.Paused);
                case MigrationStatus.Failed:
                    return ("Failed", JobExecutionStateEnum.Unknown);
                case MigrationStatus.Completed:
                    return ("Completed", JobExecutionStateEnum.Completed);

                default:
                    return ("Unknown", JobExecutionStateEnum.Unknown);
            }
        }

        static void UpdateExecutionState(
            string jobId,
            Action<JobExecutionStateModel> update)
        {
            try
            {
                // A new writer is created on each call for the execution state file path that
                // PathHelper gives for the job id.
                var writer = new JsonWriter<JobExecutionStateModel>(
                    PathHelper.GetExecutionStateFilePath(jobId));
                writer.Update(update);
            }
            catch (Exception ex)
            {
                // execution state failure must never abort migration
                Console.WriteLine($"[WARN] Failed to update execution state: {ex.Message}");
            }
        }

        static void UpdateJobMetadata(
            string jobId,
            Action<MigrationState> update)
        {
            try
            {
                // The writer's state holds all live jobs, so each update action finds its own
                // entry by id.
                var writer = new JobStatusMetaWriter();
                writer.Update(update);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[WARN] Failed to update job metadata: {ex.Message}");
            }
        }

        static void MarkUserSyncing(
            FileProgressWriter progressWriter,
            string sourcePath,
            string destEmail)
        {
            progressWriter.Update(state =>
            {
                var entry = state.Files
                    .FirstOrDefault(f => f.FilePath == sourcePath);
                // When no file entry matches the path, nothing changes, not even LastUpdated.
                if (entry == null) return;
                entry.Status = "Migrating";
                entry.ProgressPercent = 0;
                state.LastUpdated = DateTime.UtcNow;

            });


        }


        static void MarkUserFileStatus(
            FileProgressWriter progressWriter,
            string sourcePath,
            MigrationStatus status)
        {
            progressWriter.Update(state =>
            {
                var entry = state.Files
                    .FirstOrDefault(f => f.FilePath == sourcePath);

                if (entry == null)
                    return;

                // Failed shows as Error. The percentage is set to 100 only on Completed, and other
                // outcomes keep their last value.
                entry.Status = status == MigrationStatus.Stopped ? "Stopped"
                             : status == MigrationStatus.Failed ? "Error"
                             : status == MigrationStatus.Completed ? "Completed"
                             : "Unknown";

                if (status == MigrationStatus.Completed)
                    entry.ProgressPercent = 100;

                state.LastUpdated = DateTime.UtcNow;
            });
        }


        /// <summary>
        /// A null or empty status ends the session as Completed with no remark. A failure to end
        /// the session is only printed.
        /// </summary>
        static void EndSession(XmlSessionService s,
                       string sessionId,
                       string status = null,
                       string remark = null)
        {
            try
            {
                if (!string.IsNullOrEmpty(status))
                    s.EndSession(sessionId, status, remark);
                else
                    s.EndSession(sessionId, "Completed");
            }
            catch (Exception ex)
            {
                Console.WriteLine("[WARN] Failed to end session: " + ex.Message);
            }
        }

        static string GetArgument(string[] args, string key)
        {
            // For example, with args --file job.json, key --file returns job.json; only the first
            // occurrence of a key counts, and matching is exact.
            int index = Array.IndexOf(args, key);
            // index equal to Length - 1 means the key is the last argument, with no value after
            // it.
            if (index < 0 || index >= args.Length - 1) return null;
            return args[index + 1];
        }

        /// <summary>
        /// Returns null so that callers can write return AbortWithError(...) inside a method that
        /// returns Job.
        /// </summary>
        static Job AbortWithError(
            XmlSessionService s,
            string sessionId,
            string reason)
        {
            Console.WriteLine(reason);
            // The session ends as Failed with the reason text as its remark.
            EndSession(s, sessionId, "Failed", reason);
            return null;
        }

        private static void SetAsposeLic()
        {
            // Any exception while loading the license is caught and ignored, so startup continues
            // either way.
            try
            {
                
                var licenceFile = "<ASPOSE_LICENSE_XML_PLACEHOLDER>";
                
                // The license text is UTF-8 encoded into a memory stream that SetLicense reads.
                MemoryStream lStream = new MemoryStream(Encoding.UTF8.GetBytes(licenceFile));
                Aspose.Email.License lic = new Aspose.Email.License();
                lic.SetLicense(lStream);
            
            }
            catch (Exception)
            {
            }
        }
    }
}
