/*
 * Copies Outlook tasks through Exchange Web Services. It lists a mailbox's task folders and the
 * tasks in them, binds single tasks with full properties, creates task folders, and rebuilds a
 * task in a target mailbox field by field, either from an EWS task or from a MAPI task converted
 * first. Operations share one ExchangeService stored in _service and impersonated as the mailbox
 * being handled. GetOrRefreshService reuses it for the same user for 55 minutes, while
 * GetTaskFolders builds a new one on each call and updates the same cache fields. EWS calls go
 * through RetryHelper.ExecuteWithRetryEWS, and failures mostly come back as null or an empty list
 * with a message in error instead of an exception.
 */
using CommonAPI;
using LocalOprations.PstToO365;
using Microsoft.Exchange.WebServices.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using Task = Microsoft.Exchange.WebServices.Data.Task;

namespace MOCommunicator
{
    public class TaskOperations : ITaskDestination, IDestinationProvider
    {
        /// <summary>
        /// Reads one property of an EWS object and turns only ServiceObjectPropertyException, which
        /// EWS raises for a property that was not loaded, into the fallback; any other exception
        /// still propagates. With the default fallback, a DateTime? or reference property that was
        /// not loaded yields null, and callers test for that.
        /// </summary>
        internal static T SafeGetProperty<T>(Func<T> getter, T fallback = default)
        {
            try
            {
                return getter();
            }
            catch (ServiceObjectPropertyException)
            {
                return fallback;
            }
        }

        /// <summary>
        /// Accepts a date only when it lies strictly between the 1970 and 4500 bounds, so a value
        /// equal to either bound is rejected. Unset dates, which arrive as DateTime.MinValue, are
        /// rejected too, and CreateTaskInTarget then leaves the target field unset instead of
        /// copying them.
        /// </summary>
        internal static bool IsValidExchangeDate(DateTime dt)
        {
            return dt != DateTime.MinValue && dt != DateTime.MaxValue && dt > new DateTime(1970, 1, 1) && dt < new DateTime(4500, 1, 1);
        }

        /// <summary>
        /// Adapts GetTaskFolders to the IDestinationProvider shape: an empty list, never null, is
        /// returned on failure, and error carries the reason.
        /// </summary>
        public List<MailFolder> GetFolders(ref string error, string userId, string folderId)
        {
            try
            {
                var taskFolders = GetTaskFolders(userId, folderId, out error);
                // A failed listing returns null with the reason already in error.
                if (taskFolders == null) return new List<MailFolder>();
                // Every entry is tagged IPF.Task. The caller's folderId is recorded as the parent
                // of every entry.
                return taskFolders.Select(f => new MailFolder
                {
                    Id = f.Id,
                    DisplayName = f.DisplayName,
                    ParentId = folderId,
                    FolderType = "IPF.Task"
                }).ToList();
            }
            catch (Exception ex)
            {
                // An exception from the listing or mapping replaces whatever error GetTaskFolders
                // had written.
                error = ex.Message;
                return new List<MailFolder>();
            }
        }

        /// <summary>
        /// Returns the new folder's UniqueId, or null when validation, the service, or the save
        /// fails, including when the folder already exists; error is filled by CreateTaskFolder.
        /// </summary>
        public string CreateFolder(string displayName, string parentFolderId, string userId, ref string error)
        {
            try
            {
                var result = CreateTaskFolder(parentFolderId, displayName, userId, out error);
                return result?.UniqueId;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// The token handler is the only source of ExchangeService instances for this class.
        /// </summary>
        private TokkenHandler m_objTokenHandler = null;
        private LogGenerator m_objLogger = null;
        /// <summary>
        /// Passed to every RetryHelper call, together with the logger.
        /// </summary>
        private ExecutionController m_ctrl;
        /// <summary>
        /// _service, _currentUserSmtp and _serviceExpiry form one cache entry and must be updated
        /// together, otherwise a reused service could be impersonating a different mailbox than the
        /// one recorded.
        /// </summary>
        private ExchangeService _service;
        private string _currentUserSmtp;
        /// <summary>
        /// MinValue marks the cache as expired, so the next GetOrRefreshService call always
        /// rebuilds the service.
        /// </summary>
        private DateTime _serviceExpiry = DateTime.MinValue;
        /// <summary>
        /// Returns the cached service only when all three checks hold: a service exists, it was set
        /// up for the same SMTP address, and the 55-minute window has not passed. For example, a
        /// service set up for one user at time t is reused for that user until t plus 55 minutes,
        /// but a request for another user rebuilds it at once.
        /// </summary>
        private ExchangeService GetOrRefreshService(string userSmtp, ref string error)
        {
            if (_service != null &&
                _currentUserSmtp == userSmtp &&
                DateTime.UtcNow < _serviceExpiry)
            {
                return _service;
            }

            // A rebuild always replaces the stored service, even when the cached one was for
            // another user.
            _service = m_objTokenHandler.GetExchangeService(out error);
            // A non-empty error counts as failure even when a service object came back.
            if (_service == null || !string.IsNullOrEmpty(error))
            {
                error = "Failed to get ExchangeService: " + error;
                m_objLogger?.WriteLog(
                    $"[ERROR] GetOrRefreshService failed. user={userSmtp}, err={error}");
                // Clearing all three cache fields ensures that no later call reuses a service that
                // failed to initialise.
                _service = null;
                _currentUserSmtp = null;
                _serviceExpiry = DateTime.MinValue;
                return null;
            }

            // Impersonation makes later calls that use a bare well-known folder, such as
            // MsgFolderRoot without a mailbox, resolve against this user's mailbox.
            _service.ImpersonatedUserId =
                new ImpersonatedUserId(ConnectingIdType.SmtpAddress, userSmtp);
            _currentUserSmtp = userSmtp;
            // The 55-minute lifetime is fixed here and again in GetTaskFolders.
            _serviceExpiry = DateTime.UtcNow.AddMinutes(55);
            m_objLogger?.WriteLog(
                $"[INFO] ExchangeService refreshed. user={userSmtp}, expiresAt={_serviceExpiry:HH:mm:ss}");
            return _service;
        }
        /// <summary>
        /// Stores the collaborators and fetches a first service. No user is recorded for that
        /// service, so the first GetOrRefreshService call still rebuilds and impersonates it.
        /// </summary>
        public TaskOperations(TokkenHandler objTokenHandler, LogGenerator objLogger, ExecutionController ctrl)
        {
            try
            {
                string error = null;
                m_objTokenHandler = objTokenHandler;
                m_objLogger = objLogger;
                m_ctrl = ctrl;
                // The error from this first fetch is not inspected here.
                _service = objTokenHandler.GetExchangeService(out error);
            }
            catch (Exception ex)
            {
            }
        }
        /// <summary>
        /// Checks run in order: user first, then display name, then the service. Each early exit
        /// returns null with its own message in error before any EWS call is made.
        /// </summary>
        public Microsoft.Exchange.WebServices.Data.FolderId CreateTaskFolder(string parentFolderId, string displayName, string userSmtp, out string error)
        {
            error = string.Empty;
            try
            {
                if (string.IsNullOrWhiteSpace(userSmtp))
                {
                    error = "User SMTP is required.";
                    return null;
                }

                if (string.IsNullOrWhiteSpace(displayName))
                {
                    error = "Display name cannot be empty.";
                    m_objLogger?.WriteLog("CreateTaskFolder: displayName is empty. userSmtp=" + userSmtp);
                    return null;
                }

                _service = GetOrRefreshService(userSmtp, ref error);
                if (_service == null)
                    return null;


                // With no parent id, the folder goes under the mailbox root of the impersonated
                // user.
                var parentId = string.IsNullOrEmpty(parentFolderId)
                    ? new FolderId(WellKnownFolderName.MsgFolderRoot)
                    : new FolderId(parentFolderId);

                // FolderClass IPF.Task is what makes Exchange treat the new folder as a task
                // folder rather than a mail folder.
                var newFolder = new Folder(_service) { DisplayName = displayName, FolderClass = "IPF.Task" };
                bool ok = RetryHelper.ExecuteWithRetryEWS(() =>
                {
                    newFolder.Save(parentId);
                }, ref error, m_objLogger, m_ctrl);
                // A save that fails because the name is already taken is logged as a warning and
                // still returns null, so callers cannot tell it from other failures by the return
                // value alone.
                if (!ok && IsFolderExistsError(error))
                {
                    m_objLogger?.WriteLog("[WARN] Calendar folder already exists: " + displayName);
                    return null;
                }
                if (!ok)
                {
                    m_objLogger?.WriteLog(
                        "[ERROR] CreateTaskFolder: Save failed. user=" + userSmtp +
                        ", parentFolderId=" + parentFolderId + ", Error=" + error);
                    return null;
                }

                m_objLogger?.WriteLog(
                    "[INFO] CreateTaskFolder: Folder created. Name=" + displayName +
                    ", Id=" + newFolder.Id?.UniqueId + ", user=" + userSmtp);
                // Save fills in Id on the folder object, so the identifier is read only after a
                // successful save.
                return newFolder.Id;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                m_objLogger?.WriteLog($"CreateTaskFolder: Exception. user={userSmtp}, Error={ex}");
                return null;
            }
        }

        /// <summary>
        /// Classifies a failure as "folder already exists" by case-insensitive substring matches.
        /// For example, an error text containing "409" or "Conflict" counts, as does
        /// "ErrorFolderExists".
        /// </summary>
        private static bool IsFolderExistsError(string err)
        {
            return !string.IsNullOrEmpty(err) &&
                (err.IndexOf("ErrorFolderExists", StringComparison.OrdinalIgnoreCase) >= 0 ||
                 err.IndexOf("already exists", StringComparison.OrdinalIgnoreCase) >= 0 ||
                 err.IndexOf("Conflict", StringComparison.OrdinalIgnoreCase) >= 0 ||
                 err.IndexOf("409", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// This method returns the user's task folders.
        /// </summary>
        /// <param name="userId">Mailbox address</param>
        /// <param name="parentFolderId">Folder Id</param>
        /// <param name="error">Returns any error that is encountered during processing, if any.</param>
        /// <returns></returns>
        /// 
        #region Tasks
        public List<FolderInfo> GetTaskFolders(string userId, string parentFolderId, out string error)
        {
            // A null return means the service could not be created or a page failed. A list,
            // possibly partial, is returned otherwise, even after an exception.
            error = string.Empty;
            var taskFolderList = new List<FolderInfo>();

            try
            {
                // This method builds a fresh service every time instead of going through
                // GetOrRefreshService, and records its user and expiry in the cache fields so that
                // they keep describing the service object that is now stored.
                _service = m_objTokenHandler.GetExchangeService(out error);
                // As in GetOrRefreshService, a non-empty error is treated as failure even with a
                // service object.
                if (_service == null || !string.IsNullOrEmpty(error))
                {
                    error = "Failed to get ExchangeService: " + error;
                    m_objLogger?.WriteLog("CreateTaskFolder: Service init failed. userSmtp=" + userId + ", Error=" + error);
                    return null;
                }

                // Recording the user and expiry lets later GetOrRefreshService calls for the same
                // mailbox reuse this service.
                _service.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, userId);
                _currentUserSmtp = userId;
                _serviceExpiry = DateTime.UtcNow.AddMinutes(55);
                FolderId baseFolderId;
                // The root is tied to the user's mailbox explicitly here, in addition to
                // impersonation.
                if (string.IsNullOrEmpty(parentFolderId))
                {
                    // Default to the mailbox root if no folder is provided.
                    baseFolderId = new FolderId(WellKnownFolderName.MsgFolderRoot, new Mailbox(userId));
                }
                else
                {
                    // Otherwise, use the folderId provided.
                    baseFolderId = new FolderId(parentFolderId);
                }

                // For high volume customers you should use a larger number.
                var top = 100;
                // Paging is offset based: skip starts at 0 and is moved forward to NextPageOffset
                // after each page.
                var skip = 0;

                // Initialize results as true to enter the loop.
                var moreResults = true;
                // With 250 direct subfolders, pages start at skip 0, 100 and 200, and the third
                // page reports MoreAvailable false, which ends the loop.
                while (moreResults)
                {
                    // Define the FolderView used.
                    var view = new FolderView(top, skip) { Traversal = FolderTraversal.Shallow };
                    view.PropertySet = new PropertySet(BasePropertySet.FirstClassProperties);

                    var results = RetryHelper.ExecuteWithRetryEWS(() =>
                    {
                        return _service.FindFolders(baseFolderId, view);
                    }, ref error, m_objLogger, m_ctrl);
                    // A page that fails after the retries ends the listing with null and its error.
                    if (results == null) return null;

                    // Process each folder in the result.
                    foreach (var folder in results.Folders)
                    {
                        try
                        {
                            // A folder that fails to map is skipped without logging, and the rest
                            // of the page is still processed.
                            taskFolderList.Add(new FolderInfo
                            {
                                Id = folder.Id.UniqueId,
                                DisplayName = folder.DisplayName
                            });
                        }
                        catch (Exception ex)
                        {
                        }
                    }

                    // Determine if there are additional folders.
                    moreResults = results.MoreAvailable;
                    if (moreResults)
                    {
                        // Skip to the next "page" of results.
                        // Safe unwrap with default 0
                        skip = results.NextPageOffset.GetValueOrDefault();
                    }
                }
            }
            catch (Exception ex)
            {
                // The folders gathered before the exception remain in the list that is returned.
                error = ex.Message;
                m_objLogger?.WriteLog($"GetTaskFolders: Exception. userId={userId}, parentFolderId={parentFolderId}, Error={ex}");
            }
            m_objLogger?.WriteLog("[INFO]  Getting Tasks Folder successfully. Method=GetTaskFolders");
            return taskFolderList;
        }

        /// <summary>
        /// Gets the items of the tasks folder provided.
        /// This methods loops through all the items of the folder and returns the list.
        /// </summary>
        /// <param name="userId">Mailbox address</param>
        /// <param name="taskFolderId">Task folder Id to fetch the tasks from</param>
        /// <param name="error">Returns any error that is encountered during processing, if any.</param>
        /// <returns></returns>
        public List<TaskInfo> GetTaskItemsList(string userId, string taskFolderId, out string error)
        {
            // Same paging scheme as GetTaskFolders, but it uses the cached service and returns
            // only Task items.
            error = string.Empty;
            var taskList = new List<TaskInfo>();

            try
            {
                // Reuses or refreshes the service impersonated as userId. If that fails, the
                // method returns null with the error already set.
                _service = GetOrRefreshService(userId, ref error);
                if (_service == null) return null;
                FolderId targetFolderId;

                // Without a folder id the search targets the mailbox root itself.
                if (string.IsNullOrEmpty(taskFolderId))
                {
                    // Default to the mailbox root if no folder provided.
                    targetFolderId = new FolderId(WellKnownFolderName.MsgFolderRoot, new Mailbox(userId));
                }
                else
                {
                    // Otherwise, use the folderId provided.
                    targetFolderId = new FolderId(taskFolderId);
                }

                var top = 100; // Number of items per page
                var skip = 0;  // Starting offset

                var moreResults = true;
                while (moreResults)
                {
                    // Define the ItemView used to retrieve items from the folder.
                    var view = new ItemView(top, skip)
                    {
                        PropertySet = new PropertySet(BasePropertySet.IdOnly, ItemSchema.Subject)
                    };

                    // Fetch items (paged)
                    var results = RetryHelper.ExecuteWithRetryEWS(() =>
                    {
                        return _service.FindItems(targetFolderId, view);
                    }, ref error, m_objLogger, m_ctrl);

                    // A failed page discards the tasks already collected and returns null.
                    if (results == null)
                    {
                        m_objLogger.WriteLog($"[ERROR] FindItems failed. FolderId: {targetFolderId}, Error: {error}");
                        return null;
                    }

                    // Cast each Item to Task and build TaskInfo
                    foreach (var item in results.Items)
                    {
                        try
                        {
                            // Items in the folder that are not tasks, such as messages, are
                            // skipped silently.
                            if (item is Microsoft.Exchange.WebServices.Data.Task task)
                            {
                                taskList.Add(new TaskInfo
                                {
                                    Id = task.Id.UniqueId,
                                    Subject = task.Subject
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure on one item is logged and the loop continues with the next
                            // item.
                            m_objLogger?.WriteLog($"GetTaskItemsList: Exception while processing item. userId={userId}, taskFolderId={taskFolderId}, Error={ex}");
                            // continue
                        }
                    }

                    // Check for more pages
                    moreResults = results.MoreAvailable;
                    if (moreResults)
                    {
                        // Safe unwrap with default 0
                        skip = results.NextPageOffset.GetValueOrDefault();
                    }
                }
            }
            catch (Exception ex)
            {
                // On an exception the tasks collected so far are returned, with the message in
                // error.
                error = ex.Message;
                m_objLogger?.WriteLog($"GetTaskItemsList: Exception. userId={userId}, taskFolderId={taskFolderId}, Error={ex}");
            }

            m_objLogger?.WriteLog($"[SUCCESS] Total tasks fetched successfully. Count: {taskList.Count}, userId={userId}, taskFolderId={taskFolderId}");
            return taskList;
        }

        /// <summary>
        /// This method gets the contents of a provided task.
        /// </summary>
        /// <param name="userSmtp">Mailbox address</param>
        /// <param name="taskId">Task Id</param>
        /// <param name="error">Returns any error that is encountered during processing, if any.</param>
        /// <returns></returns>
        public Microsoft.Exchange.WebServices.Data.Task GetTaskContent(string userSmtp, string taskId, out string error)
        {
            // Returns null when the service cannot be obtained or an exception escapes. Otherwise
            // it returns whatever the retried Bind yields.
            error = string.Empty;
            Microsoft.Exchange.WebServices.Data.Task task = null;
            try
            {
                // Uses the mailbox of userSmtp, so taskId must belong to that mailbox.
                _service = GetOrRefreshService(userSmtp, ref error);
                if (_service == null)
                    return null;

                // Define the property set for the task object.
                // If this is set to default, the result objects won't contain all of the properties needed to make the new object.
                var propertySet = new PropertySet(BasePropertySet.FirstClassProperties)
                {
                    RequestedBodyType = BodyType.HTML
                };

                // FirstClassProperties with an HTML body gives CreateTaskInTarget the fields it
                // copies. Any property not in this set is handled there by SafeGetProperty
                // fallbacks.
                task = RetryHelper.ExecuteWithRetryEWS(() =>
                {
                    return Microsoft.Exchange.WebServices.Data.Task.Bind(_service, new ItemId(taskId), propertySet);
                }, ref error, m_objLogger, m_ctrl);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                m_objLogger?.WriteLog($"GetTaskContent: Exception. userSmtp={userSmtp}, taskId={taskId}, Error={ex}");
            }
            return task;
        }
        #endregion

        /// <summary>
        /// Builds a new task in the target mailbox from sourceTask. Each field is read through
        /// SafeGetProperty so that a property that was not loaded falls back instead of aborting
        /// the copy. Returns the new task's UniqueId, or null on failure with error set.
        /// </summary>
        public string CreateTaskInTarget(
            Microsoft.Exchange.WebServices.Data.Task sourceTask, // from EWS fetch
            Microsoft.Exchange.WebServices.Data.FolderId targetFolderId,
            string targetUserSmtp,
            out string error)
        {
            error = string.Empty;
            try
            {
                if (string.IsNullOrWhiteSpace(targetUserSmtp))
                {
                    error = "Target user is required.";
                    return null;
                }
                // Switches the shared service to the target user. After this call _service may no
                // longer be impersonating the source mailbox.
                _service = GetOrRefreshService(targetUserSmtp, ref error);
                if (_service == null)
                    return null;
                // A null target folder resolves to the root of the impersonated target mailbox.
                var targetFolderIdResolved = targetFolderId ?? new FolderId(WellKnownFolderName.MsgFolderRoot);

                // The task is bound to the target-user service, and Save uses that service.
                var newTask = new Microsoft.Exchange.WebServices.Data.Task(_service);

                // Core
                newTask.Subject = SafeGetProperty(() => sourceTask.Subject, "No Subject");
                newTask.Body = SafeGetProperty(() => sourceTask.Body, new MessageBody(string.Empty));
                newTask.Importance = SafeGetProperty(() => sourceTask.Importance, Importance.Normal);
                newTask.Sensitivity = SafeGetProperty(() => sourceTask.Sensitivity, Sensitivity.Normal);

                // Start and due dates are set only when loaded and valid, so an unset source date
                // leaves the new task's date empty.
                DateTime? startDate = SafeGetProperty(() => sourceTask.StartDate);
                if (startDate.HasValue && IsValidExchangeDate(startDate.Value)) newTask.StartDate = startDate.Value;

                DateTime? dueDate = SafeGetProperty(() => sourceTask.DueDate);
                if (dueDate.HasValue && IsValidExchangeDate(dueDate.Value)) newTask.DueDate = dueDate.Value;

                TaskStatus status = SafeGetProperty(() => sourceTask.Status, TaskStatus.NotStarted);
                newTask.Status = status;
                // A completed task is forced to 100 percent, and its CompleteDate is copied only
                // when it passes IsValidExchangeDate. For any other status, the source percentage is copied only
                // when it lies within 0 to 100, and otherwise the new task keeps its default.
                if (status == TaskStatus.Completed)
                {
                    // A completed task is recorded at 100 percent regardless of the source
                    // percentage.
                    newTask.PercentComplete = 100;
                    DateTime? completeDate = SafeGetProperty(() => sourceTask.CompleteDate);
                    if (completeDate.HasValue && IsValidExchangeDate(completeDate.Value)) newTask.CompleteDate = completeDate.Value;
                }
                else
                {
                    double percentComplete = SafeGetProperty(() => sourceTask.PercentComplete, 0d);
                    // For example, 50 is copied, while 150 or −5 fall outside 0 to 100 and are
                    // skipped.
                    if (percentComplete >= 0 && percentComplete <= 100) newTask.PercentComplete = percentComplete;
                }

                // Reminder
                bool isReminder = SafeGetProperty(() => sourceTask.IsReminderSet, false);
                // The reminder time is copied only when the source has a reminder set and the time
                // passes IsValidExchangeDate. If the flag is on but the time is invalid, the new task gets the flag
                // without the source's time.
                if (isReminder)
                {
                    newTask.IsReminderSet = true;
                    // The MinValue fallback always fails IsValidExchangeDate, so a reminder time
                    // that was not loaded is never copied.
                    var reminderBy = SafeGetProperty(() => sourceTask.ReminderDueBy, DateTime.MinValue);
                    if (IsValidExchangeDate(reminderBy)) newTask.ReminderDueBy = reminderBy;
                }

                // Recurrence
                var recurrence = SafeGetProperty(() => sourceTask.Recurrence);
                if (recurrence != null)
                    newTask.Recurrence = recurrence;

                // Milage & Billing
                var mileage = SafeGetProperty(() => sourceTask.Mileage);
                // Blank mileage and billing strings are skipped, so the target keeps its empty
                // value.
                if (!string.IsNullOrWhiteSpace(mileage))
                    newTask.Mileage = mileage;

                var billing = SafeGetProperty(() => sourceTask.BillingInformation);
                if (!string.IsNullOrWhiteSpace(billing))
                    newTask.BillingInformation = billing;

                var actualWork = SafeGetProperty(() => sourceTask.ActualWork);
                // Zero or a missing actual-work value is not copied.
                if (actualWork.HasValue && actualWork.Value > 0)
                    newTask.ActualWork = actualWork.Value;

                // Companies
                var companies = SafeGetProperty(() => sourceTask.Companies);
                if (companies != null)
                {
                    // Companies, contacts and categories are copied one entry at a time. Blank
                    // entries are skipped, and a failing entry is logged without stopping the
                    // others.
                    foreach (var c in companies)
                    {
                        try { if (!string.IsNullOrWhiteSpace(c)) newTask.Companies.Add(c); }
                        catch (Exception ex) { m_objLogger?.WriteLog($"CreateTaskInTarget: Failed adding company '{c}'. Error={ex.Message}"); }
                    }
                }

                // Contacts
                var contacts = SafeGetProperty(() => sourceTask.Contacts);
                if (contacts != null)
                {
                    foreach (var c in contacts)
                    {
                        try { if (!string.IsNullOrWhiteSpace(c)) newTask.Contacts.Add(c); }
                        catch (Exception ex) { m_objLogger?.WriteLog($"CreateTaskInTarget: Failed adding contact '{c}'. Error={ex.Message}"); }
                    }
                }

                // Categories
                var categories = SafeGetProperty(() => sourceTask.Categories);
                if (categories != null)
                {
                    foreach (var cat in categories)
                    {
                        try { if (!string.IsNullOrWhiteSpace(cat)) newTask.Categories.Add(cat); }
                        catch (Exception ex) { m_objLogger?.WriteLog($"CreateTaskInTarget: Failed adding category '{cat}'. Error={ex.Message}"); }
                    }
                }

                // Attachments
                var attachments = SafeGetProperty(() => sourceTask.Attachments);
                if (attachments != null)
                {
                    foreach (Attachment att in attachments)
                    {
                        try
                        {
                            // Load fetches the attachment content from the source mailbox before
                            // it is read. Only file attachments are copied, so attached items are
                            // skipped.
                            att.Load();
                            if (att is FileAttachment fa)
                                newTask.Attachments.AddFileAttachment(fa.Name, fa.Content);
                        }
                        catch (Exception ex) { m_objLogger?.WriteLog($"CreateTaskInTarget: Failed copying attachment. Error={ex.Message}"); }
                    }
                }

                // Save creates the task and all its attachments in one call inside the retry
                // wrapper. Failure returns null with the wrapper's error.
                bool ok = RetryHelper.ExecuteWithRetryEWS(() =>
                {
                    newTask.Save(targetFolderIdResolved);
                }, ref error, m_objLogger, m_ctrl);
                if (!ok)
                {
                    m_objLogger?.WriteLog($"[ERROR] CreateTaskInTarget: Save failed. user={targetUserSmtp}, Error={error}");
                    return null;
                }


                // Id is filled in by Save.
                var newId = newTask.Id?.UniqueId;
                m_objLogger?.WriteLog($"[SUCCESS] CreateTaskInTarget: NewId={newId}, user={targetUserSmtp}");
                return newId;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                m_objLogger?.WriteLog($"CreateTaskInTarget: Exception. user={targetUserSmtp}, Error={ex}");
                return null;
            }
        }
        /// <summary>
        /// Converts a MAPI task into an EWS task and delegates to CreateTaskInTarget, so it follows
        /// the same validation, fallbacks and return values.
        /// </summary>
        public string CreateTaskMapiInTarget(
            Aspose.Email.Mapi.MapiTask sourceTask, // MAPI task object
            Microsoft.Exchange.WebServices.Data.FolderId targetFolderId,
            string targetUserSmtp,
            out string error)
        {
            error = string.Empty;
            try
            {
                // === Convert MAPI Task → EWS Task ===
                var ewsTask = MapiToEwsConverter.ConvertMapiTaskToEws(_service, sourceTask, m_objLogger);

                // === Create in Target using EWS ===
                var result = CreateTaskInTarget(ewsTask, targetFolderId, targetUserSmtp, out error);

                // Any error text from CreateTaskInTarget is logged here as well. The result, which
                // is null on failure, is returned unchanged.
                if (!String.IsNullOrEmpty(error))
                {
                    m_objLogger?.WriteLog("CreateAppointmentInTarget: [ERROR]. user=" + targetUserSmtp + ", Error=" + error);
                }

                return result;
            }
            catch (Exception ex)
            {
                // Only exceptions from the conversion or the delegation reach this handler.
                // CreateTaskInTarget catches its own exceptions.
                error = ex.Message;
                m_objLogger?.WriteLog($"CreateAppointmentInTarget: Exception. user={targetUserSmtp}, Error={ex}");
                return null;
            }
        }
    }
}
