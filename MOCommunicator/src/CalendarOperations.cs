/*
 * Reads and writes Exchange calendar data over EWS for one impersonated mailbox at a time. Every
 * public call first goes through GetOrRefreshService, which keeps a single ExchangeService in
 * shared fields and reuses it while the same user is asked for within 55 minutes. Calls for a
 * different user rebuild and re-impersonate it. Listing pages through FindFolders or FindItems,
 * reading binds one appointment with an HTML body, and copying builds a new appointment field by
 * field from a source one (or from a converted MAPI calendar) and saves it without sending
 * invitations. Server calls run through RetryHelper with the shared execution controller, and
 * failures come back through the ref error string and null or empty results rather than as
 * exceptions.
 */
namespace MOCommunicator
{
    using Aspose.Email.Mapi;
    using CommonAPI;
    using LocalOprations.PstToO365;
    using Microsoft.Exchange.WebServices.Data;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    /// <summary>
    /// Provides EWS-based calendar operations such as enumerating, reading,
    /// and creating Exchange Online calendar folders and items.
    /// </summary>
    public class CalendarOperations : ICalendarDestination, IDestinationProvider
    {
        /// <summary>
        /// Lists the direct child calendar folders of folderId, or of the user's default calendar
        /// when folderId is empty, as MailFolder records. Every record gets the requested folderId
        /// as ParentId, even when that is empty, and a fixed "IPF.Appointment" type.
        /// </summary>
        public List<MailFolder> GetFolders(ref string error, string userId, string folderId)
        {
            try
            {
                // GetCalendarFolders returns null when no service can be obtained; error then already
                // holds the reason, so an empty list is returned without touching it.
                var eventFolders = GetCalendarFolders(userId, folderId, ref error);
                if (eventFolders == null) return new List<MailFolder>();
                return eventFolders.Select(f => new MailFolder
                {
                    Id = f.Id,
                    DisplayName = f.DisplayName,
                    ParentId = folderId,
                    FolderType = "IPF.Appointment"
                }).ToList();
            }
            catch (Exception ex)
            {
                // Any exception is turned into the error text and an empty list, so callers never
                // see a throw from here.
                error = ex.Message;
                return new List<MailFolder>();
            }
        }
        /// <summary>
        /// Returns the new folder's UniqueId, or null. Null comes back both when the folder already
        /// exists and when creation fails; error holds the reason in either case unless an
        /// exception was thrown.
        /// </summary>
        public string CreateFolder(string displayName, string parentFolderId, string userId, ref string error)
        {
            try
            {
                var folderId = CreateCalendarFolder(parentFolderId, displayName, userId, ref error);
                return folderId?.UniqueId;
            }
            catch (Exception)
            {
                return null;
            }
        }     
        /// <summary>
        /// Shared by every method; each public call assigns the result of GetOrRefreshService here
        /// before using it.
        /// </summary>
        private ExchangeService _service;
        /// <summary>
        /// Mailbox the cached service currently impersonates; a request for any other address
        /// forces a rebuild.
        /// </summary>
        private string _currentUserSmtp;
        /// <summary>
        /// UTC time after which the cached service is rebuilt; MinValue marks that no usable
        /// service is cached.
        /// </summary>
        private DateTime _serviceExpiry = DateTime.MinValue;
        private TokkenHandler m_objTokenHandler = null;
        private LogGenerator m_objLogger = null;

        /// <summary>
        /// Initializes a new instance of the <see cref="CalendarOperations"/> class.
        /// </summary>
        /// <param name="objTokenHandler">Token handler for obtaining and refreshing access tokens.</param>
        /// <param name="objLogger">Logger instance for diagnostic tracing.</param>
        /// <param name="ctrl">Execution controller passed to the retry helper.</param>
        public CalendarOperations(TokkenHandler objTokenHandler, LogGenerator objLogger, ExecutionController ctrl)
        {
            m_objTokenHandler = objTokenHandler;
            m_objLogger = objLogger;
            // The controller is handed to every RetryHelper call made by this instance.
            m_ctrl = ctrl;
        }

        /// <summary>
        /// Gets or refreshes the ExchangeService for the specified user.
        /// </summary>
        /// <param name="userSmtp">Primary SMTP address of the target mailbox.</param>
        /// <returns>Ready-to-use ExchangeService instance.</returns>
        private ExchangeService GetOrRefreshService(string userSmtp, ref string error)
        {
            // Reuse needs all three: a service exists, it impersonates this exact address (ordinal
            // string equality, so case differences count as another user), and the 55-minute
            // window has not passed.
            if (_service != null && _currentUserSmtp == userSmtp && DateTime.UtcNow < _serviceExpiry)
            {
                return _service;
            }
            // The out parameter overwrites whatever error text the caller passed in.
            _service = m_objTokenHandler.GetExchangeService(out error);
            // A service returned together with a non-empty error is still treated as a failure and
            // discarded.
            if (_service == null || !string.IsNullOrEmpty(error))
            {
                error = "Failed to get ExchangeService: " + error;
                m_objLogger?.WriteLog("[ERROR] GetOrRefreshService failed. user=" + userSmtp + ", err=" + error);
                // Clearing all three cache fields makes the next call try again instead of reusing
                // a half-built state.
                _service = null;
                _currentUserSmtp = null;
                _serviceExpiry = DateTime.MinValue;
                return null;
            }

            // Impersonation makes later calls act on this mailbox, which is why a user switch must
            // rebuild the service.
            _service.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, userSmtp);
            _currentUserSmtp = userSmtp;
            // For example, a service built at 10:00 for a@x is reused until 10:55; a call at
            // 10:56, or any call for b@x, builds a new one through the token handler.
            _serviceExpiry = DateTime.UtcNow.AddMinutes(55);

            m_objLogger?.WriteLog($"[INFO] ExchangeService refreshed. user={userSmtp}, expiresAt={_serviceExpiry:HH:mm:ss}");
            return _service;
        }
        /// <summary>
        /// Gets a list of calendar folders for the specified user.
        /// </summary>
        /// <param name="userId">Primary SMTP address of the target user.</param>
        /// <param name="parentFolderId">Parent folder id; the default calendar is used when empty.</param>
        /// <param name="error">Receives an error message when the operation fails.</param>
        /// <returns>
        /// A collection of <see cref="FolderInfo"/> descriptors, or <c>null</c> when the service cannot be obtained.
        /// </returns>
        public List<FolderInfo> GetCalendarFolders(string userId, string parentFolderId, ref string error)
        {
            // Cleared first so a successful run leaves no stale text from an earlier call.
            error = string.Empty;
            var folders = new List<FolderInfo>();

            try
            {
                _service = GetOrRefreshService(userId, ref error);
                // Null rather than an empty list here lets GetFolders tell "no service" apart from
                // "no folders".
                if (_service == null) return null;

                // Base folder – verilen klasör ya da kullanıcının varsayılan Calendar klasörü.
                FolderId baseFolderId;

                if (string.IsNullOrEmpty(parentFolderId))
                {
                    // The explicit Mailbox makes the default calendar resolve to the user's own
                    // calendar folder.
                    baseFolderId = new FolderId(WellKnownFolderName.Calendar, new Mailbox(userId));
                }
                else
                {
                    baseFolderId = new FolderId(parentFolderId);
                }

                // Sayfalı alma işlemi (yalnızca doğrudan alt klasörler)
                const int PageSize = 100;
                // Paging starts at the first folder and moves forward by the server's
                // NextPageOffset.
                int offset = 0;
                bool moreAvailable;

                do
                {
                    // Shallow traversal returns only direct children, so nested calendars need a
                    // separate call per level.
                    var view = new FolderView(PageSize, offset)
                    {
                        Traversal = FolderTraversal.Shallow
                    };

                    // The lambda reads _service when it runs, so it uses the service fetched just
                    // above.
                    var result = RetryHelper.ExecuteWithRetryEWS(() =>
                    {
                        var res = _service.FindFolders(baseFolderId, view);
                        m_objLogger?.WriteLog($"GetCalendarFolders: FindFolders returned {res?.Folders?.Count ?? 0} folders for user {userId}");
                        return res;
                    }, ref error, m_objLogger, m_ctrl);

                    foreach (var fr in result.Folders)
                    {
                        // A folder whose id or name cannot be read is left out, and the rest of
                        // the page is still collected.
                        try
                        {
                            folders.Add(new FolderInfo
                            {
                                Id = fr.Id.UniqueId,
                                DisplayName = fr.DisplayName,
                            });
                        }
                        catch (Exception)
                        {
                        }
                    }
                    moreAvailable = result.MoreAvailable;
                    if (moreAvailable)
                    {
                        // For example, with 230 child folders, pages start at offsets 0, 100 and
                        // 200, and the loop stops when the third page reports no more.
                        offset = result.NextPageOffset.GetValueOrDefault();
                    }
                }
                while (moreAvailable);
            }

            catch (Exception ex)
            {
                // Folders gathered before the exception are still returned, alongside the error
                // text.
                error = ex.Message;
                m_objLogger?.WriteLog($"GetCalendarFolders: Exception. userId={userId}, parentFolderId={parentFolderId}, Error={ex}");
            }
            m_objLogger?.WriteLog($"GetCalendarFolders: Completed. userId={userId}, totalFolders={folders.Count}");

            return folders;
        }

        /// <summary>
        /// Creates a calendar-class folder under parentFolderId, or under the default calendar when
        /// that is empty, in the mailbox of userSmtp. Returns the new FolderId or null, with error
        /// set on failure.
        /// </summary>
        public FolderId CreateCalendarFolder(string parentFolderId, string displayName, string userSmtp, ref string error)
        {
            try
            {
                // Both inputs are checked before any service is fetched, so bad arguments cost no
                // server call.
                if (string.IsNullOrWhiteSpace(userSmtp))
                {
                    error = "User SMTP is required.";
                    return null;
                }

                if (string.IsNullOrWhiteSpace(displayName))
                {
                    error = "Display name cannot be empty.";
                    return null;
                }

                _service = GetOrRefreshService(userSmtp, ref error);
                if (_service == null)
                {
                    return null;
                }

                // The default-calendar id carries no Mailbox; it resolves against the impersonated
                // user set by GetOrRefreshService.
                var parentId = string.IsNullOrEmpty(parentFolderId)
                    ? new FolderId(WellKnownFolderName.Calendar)
                    : new FolderId(parentFolderId);

                // FolderClass IPF.Appointment is what makes Exchange treat the new folder as a
                // calendar rather than a mail folder.
                var newFolder = new Microsoft.Exchange.WebServices.Data.Folder(_service)
                {
                    DisplayName = displayName,
                    FolderClass = "IPF.Appointment"
                };

                var saveOk = RetryHelper.ExecuteWithRetryEWS(
                    () => newFolder.Save(parentId),
                    ref error,
                    m_objLogger,
                    m_ctrl);

                // An "already exists" failure is only logged as a warning. The caller still gets
                // null with error kept, the same as for any other failure.
                if (!saveOk && IsFolderExistsError(error))
                {
                    m_objLogger?.WriteLog("[WARN] Calendar folder already exists: " + displayName);
                    return null;
                }

                if (!saveOk)
                {
                    m_objLogger?.WriteLog("[ERROR] CreateCalendarFolder failed. user=" + userSmtp + ", err=" + error);
                    return null;
                }

                m_objLogger?.WriteLog("[SUCCESS] Calendar folder created. name=" + displayName + ", id=" + newFolder.Id?.UniqueId);
                // Id is filled in by Save, so it is read only after a successful save.
                return newFolder.Id;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                m_objLogger?.WriteLog("[ERROR] CreateCalendarFolder exception. user=" + userSmtp + ", err=" + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Classifies error text by plain substring matches, ignoring case. For example, "Conflict"
        /// anywhere in the message, or "409" anywhere (even inside an unrelated number), counts as
        /// folder-exists; empty or null text never does.
        /// </summary>
        private static bool IsFolderExistsError(string err)
        {
            if (string.IsNullOrEmpty(err)) return false;
            return err.IndexOf("ErrorFolderExists", StringComparison.OrdinalIgnoreCase) >= 0
                || err.IndexOf("already exists", StringComparison.OrdinalIgnoreCase) >= 0
                || err.IndexOf("Conflict", StringComparison.OrdinalIgnoreCase) >= 0
                || err.IndexOf("409", StringComparison.OrdinalIgnoreCase) >= 0;
        }        
        /// <summary>
        /// Binds the specified calendar event, including its HTML body.
        /// </summary>
        /// <param name="UserSmtp">Primary SMTP address of the target mailbox.</param>
        /// <param name="eventId">Unique identifier of the calendar event.</param>
        /// <param name="error">Populated with an error message when the call fails.</param>
        /// <returns>
        /// The bound appointment, or <c>null</c> when the event cannot be loaded.
        /// </returns>
        public Appointment getEventContent(string UserSmtp, string eventId, ref string error)
        {
            // Cleared up front; the two argument checks below return null without setting it.
            error = string.Empty;
            Appointment appt = null;
            try
            {
                if (string.IsNullOrWhiteSpace(eventId))
                {
                    m_objLogger?.WriteLog("getEventContent: eventId is empty for user " + UserSmtp);
                    return appt;
                }

                if (string.IsNullOrWhiteSpace(UserSmtp))
                {
                    m_objLogger?.WriteLog("getEventContent: UserSmtp is empty for eventId " + eventId);
                    return appt;
                }

                _service = GetOrRefreshService(UserSmtp, ref error);
                if (_service == null)
                {
                    return null;
                }

                // First-class properties cover the common appointment fields; asking for HTML
                // makes the body come back as HTML rather than plain text.
                var propertySet = new PropertySet(BasePropertySet.FirstClassProperties)
                {
                    RequestedBodyType = BodyType.HTML
                };

                // A bind that fails after retries is expected to yield null, which is checked
                // right below.
                appt = RetryHelper.ExecuteWithRetryEWS(
                    () => Microsoft.Exchange.WebServices.Data.Appointment.Bind(
                        _service,
                        new ItemId(eventId),
                        propertySet),
                    ref error,
                    m_objLogger,
                    m_ctrl);

                if (appt == null)
                {
                    m_objLogger?.WriteLog("[ERROR] getEventContent: Appointment bind failed for EventId: " + eventId + ". Error: " + error);
                    return null;
                }

                m_objLogger?.WriteLog("getEventContent: Appointment bound successfully. EventId=" + eventId + ", Subject=" + appt.Subject);
                return appt;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                // appt is still null unless the exception happened after the bind, so the caller
                // gets null together with the error text.
                return appt;
            }
        }
        /// <summary>
        /// Copies a source appointment into targetFolderId (the default calendar when null) in the
        /// target mailbox. The copy is built field by field, with each read guarded so unloaded
        /// properties fall back to defaults. Returns the new item's UniqueId, or null with error
        /// set.
        /// </summary>
        public string CreateAppointmentInTarget(Appointment sourceAppointment, FolderId targetFolderId, string targetUserSmtp, ref string error)
        {
            error = string.Empty;
            try
            {
                if (sourceAppointment == null)
                {
                    error = "Source appointment is null.";
                    return null;
                }

                if (string.IsNullOrWhiteSpace(targetUserSmtp))
                {
                    error = "Target user is required.";
                    return null;
                }

                // The new appointment belongs to this service, so it is saved in the target user's
                // mailbox, not wherever the source came from.
                _service = GetOrRefreshService(targetUserSmtp, ref error);
                if (_service == null)
                {
                    return null;
                }

                var targetFolderIdResolved = targetFolderId ?? new FolderId(WellKnownFolderName.Calendar);
                var newAppointment = new Appointment(_service);

                // --- Basic Info ---
                newAppointment.Subject = SafeGetProperty(() => sourceAppointment.Subject, "No Subject");
                // An unloaded body becomes an empty one rather than failing the copy.
                newAppointment.Body = SafeGetProperty(() => sourceAppointment.Body, new MessageBody(string.Empty));
                newAppointment.Importance = SafeGetProperty(() => sourceAppointment.Importance, Importance.Normal);
                newAppointment.Sensitivity = SafeGetProperty(() => sourceAppointment.Sensitivity, Sensitivity.Normal);
                newAppointment.IsAllDayEvent = SafeGetProperty(() => sourceAppointment.IsAllDayEvent, false);
                newAppointment.Location = SafeGetProperty(() => sourceAppointment.Location, string.Empty);

                // --- Start / End ---
                var start = SafeGetProperty(() => sourceAppointment.Start, DateTime.MinValue);
                // An unloaded start falls back to MinValue, which IsValidExchangeDate rejects, so
                // Start is simply left unset instead of sending an out-of-range date.
                if (IsValidExchangeDate(start)) newAppointment.Start = start;

                var end = SafeGetProperty(() => sourceAppointment.End, DateTime.MinValue);
                if (IsValidExchangeDate(end)) newAppointment.End = end;

                // --- Reminder ---
                if (SafeGetProperty(() => sourceAppointment.IsReminderSet, false))
                {
                    newAppointment.IsReminderSet = true;
                    // The reminder is turned on only when the source has one; if its minutes
                    // cannot be read, 15 is used.
                    var reminderMin = SafeGetProperty(() => sourceAppointment.ReminderMinutesBeforeStart, 15);
                    // A negative reminder is not copied, so the server's own default offset applies
                    // while the reminder stays on; zero (a reminder at the start) is copied.
                    if (reminderMin >= 0) newAppointment.ReminderMinutesBeforeStart = reminderMin;
                }

                // --- Free/Busy ---
                newAppointment.LegacyFreeBusyStatus = SafeGetProperty(() => sourceAppointment.LegacyFreeBusyStatus, LegacyFreeBusyStatus.Busy);

                // --- Time Zones (Orijinal etkinliğin korunması için) ---
                var startTimeZone = SafeGetProperty(() => sourceAppointment.StartTimeZone, (TimeZoneInfo)null);
                // Time zones are copied only when loaded, so that Start and End keep their meaning
                // in the source's zones.
                if (startTimeZone != null) newAppointment.StartTimeZone = startTimeZone;

                var endTimeZone = SafeGetProperty(() => sourceAppointment.EndTimeZone, (TimeZoneInfo)null);
                if (endTimeZone != null) newAppointment.EndTimeZone = endTimeZone;

                // --- Recurrence ---
                var recurrence = SafeGetProperty(() => sourceAppointment.Recurrence, (Recurrence)null);
                // The source's Recurrence object is assigned as is, so a recurring series is
                // created as a series, not as one instance.
                if (recurrence != null) newAppointment.Recurrence = recurrence;

                // --- Required Attendees ---
                var requiredAttendees = SafeGetProperty(() => sourceAppointment.RequiredAttendees, (AttendeeCollection)null);
                if (requiredAttendees != null)
                {
                    foreach (var att in requiredAttendees)
                    {
                        // Each attendee is added on its own, so one bad entry is logged and
                        // skipped without losing the others.
                        try { newAppointment.RequiredAttendees.Add(att); }
                        catch (Exception ex) { m_objLogger?.WriteLog("CreateAppointmentInTarget: Failed adding required attendee. Error=" + ex.Message); }
                    }
                }

                // --- Optional Attendees ---
                var optionalAttendees = SafeGetProperty(() => sourceAppointment.OptionalAttendees, (AttendeeCollection)null);
                if (optionalAttendees != null)
                {
                    foreach (var att in optionalAttendees)
                    {
                        try { newAppointment.OptionalAttendees.Add(att); }
                        catch (Exception ex) { m_objLogger?.WriteLog("CreateAppointmentInTarget: Failed adding optional attendee. Error=" + ex.Message); }
                    }
                }

                // --- Categories ---
                var categories = SafeGetProperty(() => sourceAppointment.Categories, (StringList)null);
                if (categories != null)
                {
                    foreach (var cat in categories)
                    {
                        // Blank category names are dropped.
                        try { if (!string.IsNullOrWhiteSpace(cat)) newAppointment.Categories.Add(cat); }
                        catch (Exception ex) { m_objLogger?.WriteLog($"CreateAppointmentInTarget: Failed adding category '{cat}'. Error=" + ex.Message); }
                    }
                }

                // --- Attachments (Inline inclusive) ---
                var attachments = SafeGetProperty(() => sourceAppointment.Attachments, (AttachmentCollection)null);
                if (attachments != null)
                {
                    foreach (var attachment in sourceAppointment.Attachments)
                    {
                        try
                        {
                            if (attachment is FileAttachment fileAtt)
                            {
                                // Content is fetched from the server only when it is missing and
                                // the attachment has a server id; without an id there is nothing
                                // to load from, so it is skipped.
                                if (fileAtt.Content == null)
                                {
                                    if (!string.IsNullOrEmpty(fileAtt.Id))
                                    {
                                        fileAtt.Load();
                                    }
                                    else
                                    {
                                        m_objLogger?.WriteLog($"Skipped attachment '{fileAtt.Name}' — no server ID.");
                                        continue;
                                    }
                                }

                                // Attachments with empty content are not copied.
                                if (fileAtt.Content != null && fileAtt.Content.Length > 0)
                                {
                                    var newFileAtt = newAppointment.Attachments.AddFileAttachment(fileAtt.Name, fileAtt.Content);
                                    newFileAtt.IsInline = fileAtt.IsInline;
                                    // Keeping IsInline and ContentId lets inline images referenced
                                    // by content id in the HTML body still match their attachment.
                                    newFileAtt.ContentId = fileAtt.ContentId;
                                }
                            }
                            else if (attachment is ItemAttachment itemAtt)
                            {
                                if (!string.IsNullOrEmpty(itemAtt.Id))
                                {
                                    // Item attachments (an attached mail, say) are loaded with
                                    // their MIME content and added as .eml file attachments.
                                    itemAtt.Load(ItemSchema.MimeContent);
                                    newAppointment.Attachments.AddFileAttachment(itemAtt.Name + ".eml", itemAtt.Item.MimeContent.Content);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failing attachment is logged and left out; the appointment is
                            // still saved with the rest.
                            m_objLogger?.WriteLog($"Failed processing attachment '{attachment.Name}': {ex.Message}");
                        }
                    }
                }

                // SendToNone stores the copy with its attendee list but sends no meeting requests
                // to those attendees.
                var saveOk = RetryHelper.ExecuteWithRetryEWS(() => newAppointment.Save(targetFolderIdResolved, SendInvitationsMode.SendToNone), ref error, m_objLogger, m_ctrl);

                if (!saveOk)
                {
                    m_objLogger?.WriteLog($"[ERROR] CreateAppointmentInTarget: Save failed. user={targetUserSmtp}, Error={error}");
                    return null;
                }
                // Id exists only after Save, so it is read after the success check.
                string newAppointmentId = newAppointment.Id?.UniqueId;
                m_objLogger?.WriteLog($"CreateAppointmentInTarget: Success. NewId={newAppointmentId}, user={targetUserSmtp}");
                return newAppointmentId;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                m_objLogger?.WriteLog($"CreateAppointmentInTarget: Exception. user={targetUserSmtp}, Error={ex}");
                return null;
            }
        }
        /// <summary>
        /// Converts a MAPI calendar item into an EWS appointment tied to the service currently held
        /// in _service, then hands it to CreateAppointmentInTarget, which fetches the target user's
        /// service and does the actual save.
        /// </summary>
        public string CreateAppointmentMapiInTarget(MapiCalendar sourceAppointment, FolderId targetFolderId, string targetUserSmtp, ref string error)
        {
            error = string.Empty;
            try
            {
                var appointment = MapiToEwsConverter.ConvertToEwsAppointment(_service, sourceAppointment, m_objLogger);
                var output = CreateAppointmentInTarget(appointment, targetFolderId, targetUserSmtp, ref error);
                // The error text is logged whenever it is non-empty, even though the result is
                // still returned as is.
                if (!string.IsNullOrEmpty(error))
                {
                    m_objLogger?.WriteLog("CreateAppointmentInTarget: [ERROR]. user=" + targetUserSmtp + ", Error=" + error);
                }
                return output;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                m_objLogger?.WriteLog($"CreateAppointmentInTarget: Exception. user={targetUserSmtp}, Error={ex}");
                return null;
            }
        }
        /// <summary>
        /// Retrieves calendar events for a specific user and calendar ID.
        /// </summary>
        /// <param name="userId">User's email address</param>
        /// <param name="calendarId">Calendar folder ID</param>
        /// <param name="error">Error message if something goes wrong</param>
        /// <returns>List of CalendarEvent objects</returns>
        public List<CalendarEvent> GetCalendarEventsItem(string userId, string calendarId, ref string error)
        {
            // Returns null when no service or no first page can be had, but a list (possibly
            // partial) when an exception stops paging midway.
            error = string.Empty;
            var events = new List<CalendarEvent>();
            try
            {
                _service = GetOrRefreshService(userId, ref error);
                if (_service == null) return null;

                // Determine folder: calendarId veya default calendar
                FolderId targetFolderId;
                if (string.IsNullOrEmpty(calendarId))
                {
                    // Use the user's primary calendar folder
                    targetFolderId = new FolderId(WellKnownFolderName.Calendar, new Mailbox(userId));
                }
                else
                {
                    targetFolderId = new FolderId(calendarId);
                }
                // Paginated retrieval to handle large calendar collections

                const int PageSize = 100;
                int offset = 0;
                bool moreAvailable;
                do
                {
                    // Asking only for Id and Subject keeps each page small, since CalendarEvent
                    // holds nothing else.
                    var view = new ItemView(PageSize, offset)
                    {
                        PropertySet = new PropertySet(BasePropertySet.IdOnly, ItemSchema.Subject)
                    };

                    var result = RetryHelper.ExecuteWithRetryEWS(() =>
                    {
                        var res = _service.FindItems(targetFolderId, view);
                        m_objLogger?.WriteLog($"GetCalendarEventsItem: FindItems returned {res?.Items?.Count ?? 0} items for user {userId}");
                        return res;
                    }, ref error, m_objLogger, m_ctrl);

                    if (result == null)
                    {
                        m_objLogger?.WriteLog($"[ERROR] GetCalendarEventsItem: FindItems failed. FolderId={targetFolderId}, userId={userId}, Error={error}");
                        // A failed page discards the events from earlier pages and returns null
                        // rather than a partial list.
                        return null;
                    }

                    foreach (var item in result.Items)
                    {
                        try
                        {
                            // Items that are not Appointment instances are skipped without a log
                            // entry.
                            if (item is Microsoft.Exchange.WebServices.Data.Appointment appt)
                            {
                                events.Add(new CalendarEvent
                                {
                                    Id = appt.Id.UniqueId,
                                    Subject = appt.Subject
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            // Log individual item processing errors
                            m_objLogger?.WriteLog($"GetCalendarEventsItem: Error processing item with Id={item.Id?.UniqueId}. Error: {ex}");
                            continue;
                        }
                    }

                    m_objLogger?.WriteLog($"GetCalendarEventsItem: Processed page, added {result.Items.Count} items, total so far {events.Count}");

                    moreAvailable = result.MoreAvailable;
                    if (moreAvailable)
                    {
                        // Pages advance by the server's offset, as in GetCalendarFolders.
                        offset = result.NextPageOffset.GetValueOrDefault();
                    }
                }
                while (moreAvailable);
            }
            catch (Exception ex)
            {
                // The events collected so far are kept and returned with this error.
                error = ex.Message;
                m_objLogger?.WriteLog($"GetCalendarEventsItem: Exception. userId={userId}, calendarId={calendarId}, Error={ex}");
            }
            m_objLogger?.WriteLog($"GetCalendarEventsItem: Completed. userId={userId}, calendarId={calendarId}, totalItems={events.Count}");

            return events;
        }

        /// <summary>
        /// Execution controller from the constructor, passed to every RetryHelper call.
        /// </summary>
        private ExecutionController m_ctrl;

        // Özellik yüklenmemişse varsayılan değeri döndüren genel getter
        internal static T SafeGetProperty<T>(Func<T> getter, T fallback = default(T))
        {
            // Only ServiceObjectPropertyException, which EWS throws when a property was not
            // loaded, is mapped to the fallback; any other exception reaches the caller's catch.
            try { return getter(); }
            catch (ServiceObjectPropertyException) { return fallback; }
        }

        // Exchange tarafından reddedilmeyecek geçerli bir tarih aralığı kontrolü
        internal static bool IsValidExchangeDate(DateTime dt)
        {
            // All bounds are exclusive: 1970-01-01 00:00 itself is rejected, while 1970-01-01
            // 00:00:01 passes, and so does any date before 4500-01-01.
            return dt != DateTime.MinValue
                && dt != DateTime.MaxValue
                && dt > new DateTime(1970, 1, 1)
                && dt < new DateTime(4500, 1, 1);
        }
    }
}
