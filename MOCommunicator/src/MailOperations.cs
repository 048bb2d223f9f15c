/*
 * Copies mail between mailboxes over Microsoft Graph. It lists folders and message ids in a source
 * mailbox, downloads a message as raw MIME, turns MIME into an Aspose MAPI message, and turns MAPI
 * into either a GraphMessage model or a JSON dictionary before posting it into a destination
 * folder. Each HTTP call except those in CreateFolder runs inside a lambda passed to
 * RetryHelper.ExecuteWithRetry with the shared logger and execution controller, and each attempt
 * fetches its own bearer token from the shared token handler. The transfer methods catch
 * exceptions and report failure through a ref error string plus a null, false, empty or
 * IsSuccess=false result. UploadMapiMail chains ConvertMapiToGraphMessage and the GraphMessage
 * overload of CreateMail, and the bytes GetMimeContent returns are the input ConvertMimeToMapi
 * takes.
 */
using Aspose.Email.Mapi;
using CommonAPI;
using LocalOprations;
using LocalOprations.PstToO365;
using MOCommunicator;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

namespace MOCommunicator
{
    /// <summary>
    /// Holds no per-message state. The token handler, logger and controller given to the
    /// constructor are shared by every call, and the two user ids are only set through SetUser.
    /// </summary>
    public class MailOperations : IMailDestination, IDestinationProvider
    {
        /// <summary>
        /// Execution controller handed to every RetryHelper.ExecuteWithRetry call and to
        /// ConnectivityGuard.WaitUntilInternetAvailable in CreateFolder; this class never reads it
        /// directly.
        /// </summary>
        private readonly LocalOprations.PstToO365.ExecutionController m_ctrl;
        /// <summary>
        /// Source mailbox user id copied in by SetUser; none of the shown methods read it, since
        /// each one takes its user id as a parameter.
        /// </summary>
        private string _sourceUserId;
        /// <summary>
        /// Destination mailbox user id copied in by SetUser; like the source id, the methods here
        /// take the user explicitly instead.
        /// </summary>
        private string _targetUserId;
        /// <summary>
        /// Reads through user.User.SourceUser and user.User.DestinationUser with no null checks, so
        /// a context missing any of these levels throws NullReferenceException here.
        /// </summary>
        public void SetUser(UserContext user)
        {
            _sourceUserId = user.User.SourceUser.UserId;
            _targetUserId = user.User.DestinationUser.UserId;
        }
        /// <summary>
        /// Queried once per request attempt rather than once per method, so a retry or a later page
        /// picks up whatever token the handler currently returns.
        /// </summary>
        private TokkenHandler m_objTokenHandler = null;
        /// <summary>
        /// Every use goes through ?., so passing a null logger only silences logging and does not
        /// break any method.
        /// </summary>
        private LogGenerator m_objLogger = null;

        /// <summary>
        /// Stores the three collaborators as given; none is checked for null, and only the logger
        /// is guarded at its points of use.
        /// </summary>
        public MailOperations(TokkenHandler objTokenHandler, LogGenerator objLogger, LocalOprations.PstToO365.ExecutionController ctrl)
        {
            this.m_objTokenHandler = objTokenHandler;
            this.m_objLogger = objLogger;
            m_ctrl = ctrl;
        }

        /// <summary>
        /// Convert mime to mapi message
        /// </summary>
        /// <param name="mimeBytes"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        public MapiMessage ConvertMimeToMapi(byte[] mimeBytes, ref string error)
        {
            try
            {
                // The MIME bytes are wrapped in a MemoryStream, parsed by Aspose into a
                // MailMessage, and then converted into the MAPI form used by the other converters;
                // the stream is disposed once the MAPI message is built.
                using (var ms = new MemoryStream(mimeBytes))
                {
                    var mailMessage = Aspose.Email.MailMessage.Load(ms);
                    return Aspose.Email.Mapi.MapiMessage.FromMailMessage(mailMessage);
                }
            }
            catch (Exception mapiEx)
            {
                // Uses ToString rather than Message, so the caller gets the exception type and
                // stack trace as well; null then signals the failure.
                error = mapiEx.ToString();
                return null;
            }
        }

        /// <summary>
        /// Convert MAPI message to Microsoft Graph Message object for creating mail in O365 using Graph API.
        /// This method maps MAPI properties to the corresponding fields in the Microsoft Graph Message.
        /// </summary>
        /// <param name="mapi"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        public GraphMessage ConvertMapiToGraphMessage(MapiMessage mapi, ref string error)
        {
            // Created outside the try so the catch can still return it. A failed conversion hands
            // back a partly filled object with ErrorForThisMessage set, which is what
            // UploadMapiMail checks.
            var graphMsg = new GraphMessage();
            try
            {
                // A MAPI message with no subject becomes an empty string rather than null, so the
                // subject field is always present in the serialised JSON.
                graphMsg.subject = mapi.Subject ?? string.Empty;

                // DateTime.MinValue is how a missing submit time shows up; it becomes null so
                // CreateMail can later fill it with the current UTC time.
                graphMsg.sentDateTime = mapi.ClientSubmitTime != DateTime.MinValue  ? (DateTime?)mapi.ClientSubmitTime : null;
                // When the delivery time is missing, the sent time is reused. If both are missing,
                // both end up null here and CreateMail fills them with the same UtcNow value.
                graphMsg.receivedDateTime = mapi.DeliveryTime != DateTime.MinValue? (DateTime?)mapi.DeliveryTime: graphMsg.sentDateTime;


                // Use the MAPI sender as both from and sender
                if (!string.IsNullOrEmpty(mapi.SenderEmailAddress) || !string.IsNullOrEmpty(mapi.SenderName))
                {
                    // Built only when the MAPI sender has an address or a name; otherwise from and
                    // sender keep whatever GraphMessage starts with. A missing half becomes an
                    // empty string, and the same Recipient instance goes into both fields.
                    var senderRecipient = new Recipient
                    {
                        emailAddress = new EmailAddress
                        {
                            address = mapi.SenderEmailAddress ?? string.Empty,
                            name = mapi.SenderName ?? string.Empty
                        }
                    };
                    graphMsg.from = senderRecipient;
                    graphMsg.sender = senderRecipient;   // keep sender in sync with from
                }

                // HTML is chosen either by the declared body type or by the mere presence of HTML
                // text. For example, a message typed as plain text that still carries BodyHtml is
                // sent as HTML.
                bool isHtml = mapi.BodyType == BodyContentType.Html || !string.IsNullOrEmpty(mapi.BodyHtml);
                // For HTML the content is BodyHtml, falling back to Body when BodyHtml is null.
                // For text only Body is used, and a missing body becomes an empty string.
                graphMsg.body = new ItemBody
                {
                    contentType = isHtml ? "HTML" : "Text",
                    content = isHtml
                                   ? (mapi.BodyHtml ?? mapi.Body ?? string.Empty)
                                   : (mapi.Body ?? string.Empty)
                };

                // Each call walks the full recipient list and keeps one type. A message with two
                // To entries and one Bcc entry gives lists of 2, 0 and 1, and the empty Cc list is
                // nulled just below.
                graphMsg.toRecipients = MapRecipients(mapi, Aspose.Email.Mapi.MapiRecipientType.To);
                graphMsg.ccRecipients = MapRecipients(mapi, Aspose.Email.Mapi.MapiRecipientType.Cc);
                graphMsg.bccRecipients = MapRecipients(mapi, Aspose.Email.Mapi.MapiRecipientType.Bcc);

                // Convert new/empty collections to null so the Newtonsoft.Json
                // NullValueHandling.Ignore setting in CreateMail drops them cleanly.
                if (graphMsg.toRecipients != null && graphMsg.toRecipients.Count == 0)
                    graphMsg.toRecipients = null;
                if (graphMsg.ccRecipients != null && graphMsg.ccRecipients.Count == 0)
                    graphMsg.ccRecipients = null;
                if (graphMsg.bccRecipients != null && graphMsg.bccRecipients.Count == 0)
                    graphMsg.bccRecipients = null;

                // Follow-up flag
                graphMsg.flag = BuildFlag(mapi);

                // Attachments
                graphMsg.attachments = BuildAttachments(mapi);
                // An empty list is dropped the same way as the recipient lists, so a message whose
                // attachments were all skipped serialises without an attachments array.
                if (graphMsg.attachments != null && graphMsg.attachments.Count == 0)
                    graphMsg.attachments = null;
            }
            catch (Exception ex)
            {
                // Only the message text is reported here, unlike ConvertMimeToMapi. The same text
                // goes into ErrorForThisMessage so the returned object carries its own failure.
                error = ex.Message;
                graphMsg.ErrorForThisMessage = ex.Message;
                // The full exception, including the stack trace, goes to the log, while the caller
                // sees only the message text.
                m_objLogger?.WriteLog(string.Format("[EXCEPTION] ConvertMapiToGraphMessage failed. Error={0}", ex), "ConvertMapiToGraphMessage");
            }
            // Returned on success and on failure alike, so callers must check ErrorForThisMessage
            // or error rather than test for null.
            return graphMsg;
        }

        /// <summary>
        /// Maps MAPI recipients of a given type to Graph Recipient list.
        /// Returns an empty list (not null) when none exist.
        /// </summary>
        private List<Recipient> MapRecipients(MapiMessage mapi, MapiRecipientType type)
        {
            // Returns a fresh list even when nothing matches; ConvertMapiToGraphMessage relies on
            // a non-null result and then turns an empty one into null itself.
            var result = new List<Recipient>();
            // A message with no recipient collection yields an empty list instead of an exception.
            if (mapi.Recipients == null) return result;

            foreach (MapiRecipient recipient in mapi.Recipients)
            {
                // Recipients of other types are skipped, so the three calls for To, Cc and Bcc
                // partition the message's recipients between them.
                if (recipient.RecipientType != type) continue;
                result.Add(new Recipient
                {
                    emailAddress = new EmailAddress
                    {
                        address = recipient.EmailAddress ?? string.Empty,
                        name = recipient.DisplayName ?? string.Empty
                    }
                });
            }
            return result;
        }

        /// <summary>
        /// Reads PR_FLAG_STATUS off the MAPI object and converts it to the
        /// Graph flag JSON object.  Returns notFlagged if the property is absent.
        /// </summary>
        private Flag BuildFlag(MapiMessage mapi)
        {
            // Any failure while reading either property falls to the catch below, which gives an
            // unflagged flag without a due date. The result is therefore never null.
            try
            {
                // PR_FLAG_STATUS: 0 = unflagged, 1 = complete, 2 = flagged
                var flagProp = mapi.Properties[MapiPropertyTag.PR_FLAG_STATUS];
                // An absent property reads as 0. A present one is read as a long and narrowed to
                // int before the switch.
                int flagVal = flagProp != null ? (int)flagProp.GetLong() : 0;

                // Maps the status value to the Graph flagStatus string: 2 gives "flagged", 1 gives
                // "complete", and 0 or any other value gives "notFlagged".
                string status = flagVal switch
                {
                    2 => "flagged",
                    1 => "complete",
                    _ => "notFlagged"
                };

                // The due date is added only when the reply-time property holds a real date.
                var flag = new Flag { flagStatus = status };

                // PR_REPLY_TIME = due date of the flag in O365
                var reminderProp = mapi.Properties[MapiPropertyTag.PR_REPLY_TIME];
                // The flag status is kept even when this property is missing; only dueDateTime
                // stays unset.
                if (reminderProp != null)
                {
                    // MinValue is treated as no date, so such a value adds no dueDateTime.
                    var dt = reminderProp.GetDateTime();
                    if (dt != DateTime.MinValue)
                    {
                        // The time is converted to UTC and written in the round-trip "o" format,
                        // so it ends in "Z" and matches the "UTC" timeZone given next to it.
                        flag.dueDateTime = new DateTimeTimeZone
                        {
                            ODataType = "microsoft.graph.dateTimeTimeZone",
                            dateTime = dt.ToUniversalTime().ToString("o"),
                            timeZone = "UTC"
                        };
                    }
                }

                return flag;
            }
            catch
            {
                // Any exception while reading the flag properties yields a plain unflagged flag,
                // so one bad property never fails the whole message conversion.
                return new Flag { flagStatus = "notFlagged" };
            }
        }

        /// <summary>
        /// Converts MAPI attachments to Graph fileAttachment objects.
        /// Returns an empty list (not null) when there are no attachments,
        /// so the caller can always safely assign without a null-guard.
        /// </summary>
        private List<Attachment> BuildAttachments(MapiMessage mapi)
        {
            // Always returns a list and never null; ConvertMapiToGraphMessage then turns an empty
            // result into null before serialisation.
            var result = new List<Attachment>();
            // Checks both null and zero count, so a message without attachments skips the loop
            // entirely.
            if (mapi.Attachments == null || mapi.Attachments.Count == 0)
                return result;

            // Each attachment sits in its own try, so one bad attachment is logged and left out
            // while the rest are still converted.
            foreach (MapiAttachment att in mapi.Attachments)
            {
                try
                {
                    // Skip any attachment with no data; an attached email has its data in
                    // ObjectData, not in BinaryData.
                    if ((att.BinaryData == null || att.BinaryData.Length == 0) && att.ObjectData == null)
                    {
                        // Only the long file name is logged; an attachment with only a short name
                        // shows up here with an empty name.
                        m_objLogger?.WriteLog(
                            "[WARN] Skipping attachment with null/empty bytes. Name=" + att.LongFileName,
                            "BuildAttachments");
                        continue;
                    }

                    // Embedded email: save it as EML and send the EML bytes as Base64.
                    if (att.ObjectData != null &&
                        string.Equals(att.MimeTag, "message/rfc822", StringComparison.OrdinalIgnoreCase))
                    {
                        // Reconstruct the embedded message and save as EML.
                        Aspose.Email.Mapi.MapiMessage embeddedMsg = att.ObjectData.ToMapiMessage();
                        // The embedded message is converted back to a MAPI message and saved as
                        // EML into this stream. The stream's bytes then become the Graph
                        // fileAttachment content.
                        using (var ms = new MemoryStream())
                        {
                            // Saved in EML form, so the uploaded attachment is a standalone .eml
                            // file rather than an item attachment.
                            embeddedMsg.Save(ms, Aspose.Email.SaveOptions.DefaultEml);

                            // Name preference is LongFileName, then FileName, then "embedded.eml".
                            // The chosen name is passed through SanitiseName as well.
                            string embeddedFileName = SanitiseName(
                                !string.IsNullOrEmpty(att.LongFileName) ? att.LongFileName
                                : !string.IsNullOrEmpty(att.FileName) ? att.FileName
                                : "embedded.eml");

                            // ToArray copies the whole stream whatever its current position, so
                            // the position left by Save does not matter.
                            result.Add(new Attachment
                            {
                                name = embeddedFileName,
                                contentBytes = Convert.ToBase64String(ms.ToArray())
                            });
                        }

                        // Skips the regular-file path below, which would otherwise read
                        // BinaryData, which is not where an embedded message keeps its data.
                        continue;
                    }

                    // Regular file attachment
                    string safeName = SanitiseName(
                        !string.IsNullOrEmpty(att.LongFileName) ? att.LongFileName
                        : !string.IsNullOrEmpty(att.FileName) ? att.FileName
                        : "attachment");

                    // Base64-encodes BinaryData. An attachment that has ObjectData but is not
                    // tagged message/rfc822 and has no BinaryData makes Convert.ToBase64String
                    // throw, so it lands in the catch below and is left out with a log entry.
                    result.Add(new Attachment
                    {
                        name = safeName,
                        contentBytes = Convert.ToBase64String(att.BinaryData)
                    });
                }
                catch (Exception ex)
                {
                    // Logs the long file name and the exception message, then carries on with the
                    // next attachment; the returned list simply lacks this entry.
                    m_objLogger?.WriteLog(
                        "[EXCEPTION] Failed to convert attachment. Name=" + att.LongFileName + ", Error=" + ex.Message,
                        "BuildAttachments");
                }
            }
            return result;
        }

        /// <summary>Strips characters that Graph rejects in attachment names.</summary>
        private static string SanitiseName(string name)
        {
            // Null, empty or whitespace-only names become "attachment", so the result is never
            // empty.
            if (string.IsNullOrWhiteSpace(name)) return "attachment";
            // The invalid set comes from the running platform, so the characters replaced can
            // differ between operating systems.
            var invalid = Path.GetInvalidFileNameChars();
            var chars = name.ToCharArray();
            // Replaces each invalid character in place with an underscore without changing the
            // length. For example, "Q1/Q2 plan.pdf" becomes "Q1_Q2 plan.pdf".
            for (int i = 0; i < chars.Length; i++)
                if (Array.IndexOf(invalid, chars[i]) >= 0) chars[i] = '_';
            // Builds a new string from the edited character array; a name with no invalid
            // characters comes back with the same text.
            return new string(chars);
        }

        public string ConvertMapiMsgToJson(MapiMessage mapi, ref string error)
        {
            // Builds the same kind of Graph payload as ConvertMapiToGraphMessage, but as nested
            // dictionaries serialised straight to JSON. The string CreateMail overload takes this
            // JSON. On failure it returns null with error set.
            try
            {
                // The submit time falls back to the current UTC time when it is absent.
                string submitUtc = (mapi.ClientSubmitTime != DateTime.MinValue ? mapi.ClientSubmitTime.ToUniversalTime() : DateTime.UtcNow)
                                    .ToString("yyyy-MM-ddTHH:mm:ssZ");
                // Both times are cut to whole seconds in UTC with a literal "Z". A missing
                // delivery time becomes the current UTC time, just as a missing submit time does.
                string deliveryUtc = (mapi.DeliveryTime != DateTime.MinValue ? mapi.DeliveryTime.ToUniversalTime() : DateTime.UtcNow)
                                      .ToString("yyyy-MM-ddTHH:mm:ssZ");

                // Unlike ConvertMapiToGraphMessage, only the declared body type decides HTML here;
                // a text-typed message that also carries BodyHtml is sent as Text with Body.
                bool isHtml = mapi.BodyType == Aspose.Email.Mapi.BodyContentType.Html;
                // For HTML, BodyHtml is used unless it is null or empty, in which case Body is
                // used. Either branch ends in an empty string rather than null.
                string graphBody = isHtml
                    ? (string.IsNullOrEmpty(mapi.BodyHtml) ? mapi.Body : mapi.BodyHtml) ?? string.Empty
                    : mapi.Body ?? string.Empty;

                // from and sender are always present, with empty strings when the sender is
                // unknown. The recipient lists are always present as arrays, empty when unused,
                // because NullValueHandling.Ignore drops only nulls. The sentDateTime key takes
                // the delivery time string.
                var msg = new Dictionary<string, object>
                {
                    ["subject"] = mapi.Subject ?? string.Empty,
                    ["body"] = new Dictionary<string, object>
                    {
                        ["contentType"] = isHtml ? "HTML" : "Text",
                        ["content"] = graphBody
                    },
                    ["from"] = CreateEmailAddressDict(mapi.SenderName, mapi.SenderEmailAddress),
                    ["sender"] = CreateEmailAddressDict(mapi.SenderName, mapi.SenderEmailAddress),
                    ["toRecipients"] = GetRecipientsDict(mapi, Aspose.Email.Mapi.MapiRecipientType.To),
                    ["ccRecipients"] = GetRecipientsDict(mapi, Aspose.Email.Mapi.MapiRecipientType.Cc),
                    ["bccRecipients"] = GetRecipientsDict(mapi, Aspose.Email.Mapi.MapiRecipientType.Bcc),
                    ["sentDateTime"] = deliveryUtc,
                    ["singleValueExtendedProperties"] = new List<Dictionary<string, object>>
                    {
                        new Dictionary<string, object>
                        {
                            // These three extended properties are fixed for every message. The
                            // 0x0039 property gets the original send time.
                            ["id"] = "Integer 0x0E07",
                            ["value"] = "4"
                        },
                        new Dictionary<string, object>
                        {
                            ["id"] = "SystemTime 0x0039",
                            ["value"] = submitUtc
                        },
                        new Dictionary<string, object>
                        {
                            ["id"] = "SystemTime 0x0E06",
                            ["value"] = deliveryUtc
                        }
                    }
                };

                // --- Categories ---
                if (mapi.Categories?.Any() == true)
                    msg["categories"] = mapi.Categories.ToList();

                // --- Attachments (inline Base64) ---
                var atts = mapi.Attachments?
                    .Where(a => a.BinaryData != null || a.ObjectData != null)
                    .Select(a => new Dictionary<string, object>
                    {
                        ["@odata.type"] = "#microsoft.graph.fileAttachment",
                        ["name"] = a.DisplayName ?? "attachment",
                        ["contentType"] = a.MimeTag ?? "application/octet-stream",
                        ["contentBytes"] = Convert.ToBase64String(a.BinaryData ?? a.ObjectData.Data)
                    })
                    .ToList();

                // The query above keeps attachments that have BinaryData or ObjectData, naming
                // each by DisplayName and typing it by MimeTag, with defaults. Content is
                // BinaryData when present, otherwise the raw ObjectData bytes. The key is added
                // only when at least one attachment survives, and a null Attachments collection
                // also leaves it out.
                if (atts?.Count > 0)
                    msg["attachments"] = atts;

                // JSON string returned
                return JsonConvert.SerializeObject(msg, Formatting.Indented,
                    new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        StringEscapeHandling = StringEscapeHandling.Default
                    });
            }
            catch (Exception ex)
            {
                // The prefix names the method, because callers only get the text back alongside a
                // null JSON string.
                error = "Exception in ConvertMapiMsgToJson: " + ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Builds the Graph emailAddress wrapper shape used for from and sender; null parts become
        /// empty strings, so both keys are always written.
        /// </summary>
        private Dictionary<string, object> CreateEmailAddressDict(string name, string email)
        {
            return new Dictionary<string, object>
            {
                ["emailAddress"] = new Dictionary<string, object>
                {
                    ["name"] = name ?? string.Empty,
                    ["address"] = email ?? string.Empty
                }
            };
        }

        /// <summary>
        /// Returns an empty list rather than null when the message has no recipient collection, so
        /// each recipient key in ConvertMapiMsgToJson is serialised as an empty array.
        /// </summary>
        private List<Dictionary<string, object>> GetRecipientsDict(
     MapiMessage mapi,
     Aspose.Email.Mapi.MapiRecipientType type)
        {
            return mapi.Recipients?
                .Where(r => r.RecipientType == type)
                .Select(r => new Dictionary<string, object>
                {
                    ["emailAddress"] = new Dictionary<string, object>
                    {
                        ["name"] = r.DisplayName ?? string.Empty,
                        ["address"] = r.EmailAddress ?? string.Empty
                    }
                })
                .ToList() ?? new List<Dictionary<string, object>>();
        }

        /// <summary>
        /// To create mail in O365 using Graph API with JSON object as parameter.
        /// </summary>
        /// <param name="jsonObj"></param>
        /// <param name="ParentFolderId"></param>
        /// <param name="UserId"></param>
        /// <param name="Error"></param>
        /// <returns></returns>
        public string CreateMail(string jsonObj, string ParentFolderId, string UserId, ref string Error)
        {
            try
            {
                // The JSON is posted to the messages collection of the given folder, which creates
                // the item there. The user and folder ids are joined into the path as given,
                // without encoding.
                string url = ServiceUrls.Graph + "/v1.0/users/" + UserId + "/mailFolders/" + ParentFolderId + "/messages";

                // One client serves all retry attempts; only the request and its token are rebuilt
                // on each attempt.
                var client = new RestClient(url);
                // Captured by the lambda so a token failure inside any attempt stays visible after
                // RetryHelper returns.
                string lamdaError = string.Empty;
                // The lambda is passed to RetryHelper together with the logger and controller.
                // Error is passed by reference, so RetryHelper can also write into the caller's
                // error.
                RestResponse objResponse = RetryHelper.ExecuteWithRetry(() =>
                {
                    // A new request is built on every attempt so each one carries a freshly
                    // fetched token.
                    var request = new RestRequest("", Method.Post);
                    string token = m_objTokenHandler.GetToken(ref lamdaError);
                    if (!string.IsNullOrEmpty(lamdaError))
                    {
                        m_objLogger?.WriteLog("[ERROR] Token generation failed. userId=" + UserId + ", Error=" + lamdaError, "CreateMail");
                        // A token failure is turned into a synthetic 401 response whose body is
                        // the token error. No HTTP call is made in this case, and the response
                        // flows into the normal failure handling.
                        return new RestResponse { StatusCode = HttpStatusCode.Unauthorized, Content = lamdaError };
                    }
                    // The body is the caller's JSON string sent unchanged with a JSON content
                    // type; nothing here checks that it is valid JSON.
                    request.AddHeader("Authorization", $"Bearer {token}");
                    request.AddHeader("Accept", "application/json");
                    request.AddStringBody(jsonObj, ContentType.Json);
                    m_objLogger?.WriteLog(string.Format("[DEBUG] Sending mail create request. userId={0}, PayloadSize={1}", UserId, jsonObj?.Length), "CreateMail");
                    return client.Execute(request);
                }, ref Error, m_objLogger, m_ctrl);

                // A token error from the last attempt overrides whatever Error RetryHelper left.
                if (!string.IsNullOrEmpty(lamdaError))
                {
                    Error = lamdaError;
                    m_objLogger?.WriteLog("[ERROR] Token error after retry. userId=" + UserId + ", Error=" + lamdaError, "CreateMail");
                }

                // A null response is handled like a failed one, so the else branch below always
                // sets an error.
                if (objResponse != null && objResponse.IsSuccessful)
                {
                    // The response body is parsed dynamically and only its id is read, which
                    // becomes the return value; a body without id gives a null id on the success
                    // path.
                    dynamic parsed = JsonConvert.DeserializeObject(objResponse.Content);
                    string messageId = parsed?.id;
                    m_objLogger?.WriteLog("[SUCCESS] Mail created. userId=" + UserId + ", messageId=" + messageId, "CreateMail");
                    return messageId;
                }
                else
                {
                    // On failure the response body becomes the error. After a token failure this
                    // is the token error text carried by the synthetic 401.
                    Error = objResponse?.Content ?? "Unknown error while creating mail.";
                    m_objLogger?.WriteLog(string.Format("[ERROR] CreateMail failed. userId={0}, Status={1}, Error={2}", UserId, objResponse?.StatusCode, Error), "CreateMail");
                    return null;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from parsing the success body, ends here with null
                // returned.
                Error = ex.Message;
                m_objLogger?.WriteLog(string.Format("[EXCEPTION] CreateMail threw exception. userId={0}, Error={1}", UserId, ex), "CreateMail");
                return null;
            }
        }

        /// <summary>
        /// Create mail in O365, tailored for the GraphMessage model (e.g., ConvertMapiToGraphMessage).
        /// </summary>
        /// <param name="graphMessage"></param>
        /// <param name="ParentFolderId"></param>
        /// <param name="UserId"></param>
        /// <param name="Error"></param>
        public bool CreateMail(GraphMessage graphMessage, string ParentFolderId, string UserId, ref string Error)
        {
            // Stays false unless a successful response arrives, so every exception and error path
            // returns false.
            bool isMessageCreated = false;
            try
            {
                // Ensure we don't try to update an existing message via POST.
                graphMessage.id = null;

                // The model is changed in place before serialising: id is cleared, and attachments
                // without content and empty lists are removed so NullValueHandling.Ignore leaves
                // them out of the JSON.
                if (graphMessage.attachments != null)
                {
                    if (graphMessage.attachments.Count == 0)
                    {
                        // no attachments — drop the empty array
                        graphMessage.attachments = null;
                    }
                    else
                    {
                        // Drop attachments without content; null out the list if none remain
                        try { int removed = graphMessage.attachments.RemoveAll(x => x.contentBytes == null); if (removed > 0) m_objLogger?.WriteLog(string.Format("[WARN] Removed {0} attachment(s) with null contentBytes. userId={1}", removed, UserId), "CreateMail"); if (graphMessage.attachments.Count == 0) graphMessage.attachments = null; } catch (Exception ex) { m_objLogger?.WriteLog("[WARN] Error cleaning attachments. userId=" + UserId + ", Error=" + ex.Message, "CreateMail"); }
                    }
                }
                // Ensure recipient collections are null (not empty) when unused.
                if (graphMessage.toRecipients != null && graphMessage.toRecipients.Count == 0)
                    graphMessage.toRecipients = null;
                // Same nulling as in ConvertMapiToGraphMessage, repeated because a caller may pass
                // a GraphMessage built elsewhere.
                if (graphMessage.ccRecipients != null && graphMessage.ccRecipients.Count == 0)
                    graphMessage.ccRecipients = null;
                if (graphMessage.bccRecipients != null && graphMessage.bccRecipients.Count == 0)
                    graphMessage.bccRecipients = null;

                // Default missing sent/received times.
                if (graphMessage.sentDateTime == null)
                {
                    // A message with no sent time gets the upload time, and a warning is logged
                    // for it.
                    graphMessage.sentDateTime = DateTime.UtcNow;
                    m_objLogger?.WriteLog("[WARN] sentDateTime was null, defaulting to UtcNow. userId=" + UserId, "CreateMail");
                }

                if (graphMessage.receivedDateTime == null)
                {
                    // Received time falls back to the sent time, which by now is never null. A
                    // message with neither time therefore gets UtcNow for both.
                    graphMessage.receivedDateTime = graphMessage.sentDateTime;
                    m_objLogger?.WriteLog("[WARN] receivedDateTime was null, defaulting to sentDateTime. userId=" + UserId, "CreateMail");
                }

                // Replaces any extended properties the model already had with these three fixed
                // entries. The two time entries are filled from sentDateTime and receivedDateTime,
                // which the steps above guarantee are set.
                graphMessage.singleValueExtendedProperties = new List<SingleValueExtendedProperty>
                {
                    new SingleValueExtendedProperty
                    {
                        // The same fixed integer property and value that ConvertMapiMsgToJson
                        // writes; it is sent unchanged for every message.
                        id = "Integer 0x0E07",
                        value = "4"
                    },
                    new SingleValueExtendedProperty
                    {
                        id = "SystemTime 0x0039",
                        // SentTime
                        value = graphMessage.sentDateTime.Value.ToUniversalTime().ToString("o")
                    },
                    new SingleValueExtendedProperty
                    {
                        id = "SystemTime 0x0E06",
                        // ReceivedTime
                        value = graphMessage.receivedDateTime.Value.ToUniversalTime().ToString("o")
                    }
                };


                // Null members, including the collections nulled above, are left out of the JSON;
                // indented formatting only adds whitespace to the payload.
                string jsonObj = JsonConvert.SerializeObject(graphMessage,Formatting.Indented,new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore,StringEscapeHandling = StringEscapeHandling.Default });
                // Logs the payload length in characters, which helps spot messages whose
                // attachments make the request very large.
                m_objLogger?.WriteLog(string.Format("[DEBUG] GraphMessage serialised. userId={0}, PayloadSize={1} chars", UserId, jsonObj.Length), "CreateMail");
                // Same folder messages endpoint as the string overload; the user and folder ids
                // are joined in unencoded.
                string url = ServiceUrls.Graph + "/v1.0/users/" + UserId + "/mailFolders/" + ParentFolderId + "/messages";

                // 4 minute client timeout for large payloads.
                var client = new RestClient(new RestClientOptions(url) { Timeout = TimeSpan.FromMinutes(4) });
                // Captured by the lambda in the same way as in the string overload, so a token
                // failure survives the retry wrapper.
                string lamdaError = string.Empty;
                // Sends the same serialised JSON on every attempt. Only the token and request
                // object are rebuilt, so the model changes above happen just once.
                RestResponse objResponse = RetryHelper.ExecuteWithRetry(() =>
                {
                    var request = new RestRequest("", Method.Post);
                    string token = m_objTokenHandler.GetToken(ref lamdaError);
                    if (!string.IsNullOrEmpty(lamdaError))
                    {
                        m_objLogger?.WriteLog("[ERROR] Token generation failed. userId=" + UserId + ", Error=" + lamdaError, "CreateMail");
                        return new RestResponse { StatusCode = HttpStatusCode.Unauthorized, Content = lamdaError };
                    }
                    request.AddHeader("Authorization", $"Bearer {token}");
                    request.AddHeader("Accept", "application/json");
                    request.AddStringBody(jsonObj, ContentType.Json);
                    m_objLogger?.WriteLog("[DEBUG] Sending CreateMail (GraphMessage) request. userId=" + UserId, "CreateMail");
                    return client.Execute(request);
                }, ref Error, m_objLogger, m_ctrl);
                // A token error from the last attempt takes priority over what RetryHelper left in
                // Error.
                if (!string.IsNullOrEmpty(lamdaError))
                {
                    Error = lamdaError;
                    m_objLogger?.WriteLog("[ERROR] Token error after retry. userId=" + UserId + ", Error=" + lamdaError, "CreateMail");
                }

                // Only a successful response sets the result to true; the response body, including
                // the new message id, is not read here.
                if (objResponse != null && objResponse.IsSuccessful)
                {
                    isMessageCreated = true;
                    m_objLogger?.WriteLog("[SUCCESS] CreateMail (GraphMessage) succeeded. userId=" + UserId + ", folderId=" + ParentFolderId, "CreateMail");
                }
                else
                {
                    // The response body becomes the error, and UploadMapiMail later inspects this
                    // text for "bad request" and "throttled".
                    Error = objResponse?.Content ?? "Unknown error while creating mail.";
                    m_objLogger?.WriteLog(string.Format("[ERROR] CreateMail (GraphMessage) failed. userId={0}, Status={1}, Error={2}", UserId, objResponse?.StatusCode, Error), "CreateMail");
                }
            }
            catch (Exception ex)
            {
                // Exceptions during cleanup, serialisation or sending all end here with false
                // returned.
                Error = ex.Message;
                m_objLogger?.WriteLog(string.Format("[EXCEPTION] CreateMail (GraphMessage) threw exception. userId={0}, Error={1}", UserId, ex), "CreateMail");
            }
            // Single exit for both success and failure, so the final value depends only on the
            // success branch above.
            return isMessageCreated;
        }

        /// <summary>
        /// Convenience wrapper: convert a MAPI message into a GraphMessage and create it in O365.
        /// </summary>
        public bool UploadMapiMail(MapiMessage mapi, string ParentFolderId, string UserId, ref string Error)
        {
            // Converts first, stops on a conversion error, then creates the mail. The method
            // always returns a bool and leaves the reason in Error.
            var isMessageCreated = false;
            try
            {
                // Error is passed by reference, so a conversion failure is already in Error before
                // the check below.
                var graphMessage = ConvertMapiToGraphMessage(mapi, ref Error);
                // ConvertMapiToGraphMessage never returns null, so the failure is found through
                // ErrorForThisMessage rather than a null check.
                if (!string.IsNullOrEmpty(graphMessage.ErrorForThisMessage))
                {
                    Error = graphMessage.ErrorForThisMessage;
                    m_objLogger?.WriteLog("[ERROR] ConvertMapiToGraphMessage failed. userId=" + UserId + ", Error=" + Error, "UploadMapiMail");
                    return false;
                }

                m_objLogger?.WriteLog("[DEBUG] MapiMessage converted to GraphMessage. userId=" + UserId + ", Subject=" + graphMessage.subject, "UploadMapiMail");

                // The GraphMessage overload changes graphMessage in place before posting it;
                // graphMessage is not used again after this call.
                isMessageCreated = CreateMail(graphMessage, ParentFolderId, UserId, ref Error);
                if (isMessageCreated)
                {
                    // Any text left over from conversion or RetryHelper is cleared so a successful
                    // upload reports no error.
                    Error = string.Empty;
                    m_objLogger?.WriteLog("[SUCCESS] UploadMapiMail succeeded. userId=" + UserId + ", folderId=" + ParentFolderId, "UploadMapiMail");
                }
                else
                {
                    // The error text is lowercased and matched against both spellings. For
                    // example, a body containing "BadRequest" matches "badrequest". These branches
                    // only log; nothing here retries in either case.
                    if (!string.IsNullOrEmpty(Error) && (Error.ToLower().Contains("badrequest") || Error.ToLower().Contains("bad request")))
                    {
                        m_objLogger?.WriteLog("[ERROR] Bad request — will not retry. userId=" + UserId + ", Error=" + Error, "UploadMapiMail");
                    }
                    else if (!string.IsNullOrEmpty(Error) && Error.ToLower().Contains("throttled"))
                    {
                        // Throttling is only logged here and the method still returns false.
                        m_objLogger?.WriteLog("[WARN] Throttling detected. userId=" + UserId, "UploadMapiMail");
                    }
                }
            }
            catch (Exception ex)
            {
                Error = ex.Message;
                m_objLogger?.WriteLog(string.Format("[EXCEPTION] UploadMapiMail failed. userId={0}, Error={1}", UserId, ex), "UploadMapiMail");
            }
            // Logged for every failure path, including conversion failures and exceptions, in
            // addition to the more specific entries above.
            if (!isMessageCreated)
                m_objLogger?.WriteLog("[ERROR] UploadMapiMail failed. userId=" + UserId + ", folderId=" + ParentFolderId + ", Error=" + Error, "UploadMapiMail");
            return isMessageCreated;
        }

        /// <summary>
        /// To fetch mail content from the source mailbox in the form of MIME for uploading in the
        /// destination mailbox.
        /// </summary>
        /// <param name="UserId"></param>
        /// <param name="MessageId"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        public MimeOperationResult GetMimeContent(string UserId, string MessageId, ref string error)
        {
            // The result is returned on every path; IsSuccess tells the caller whether MimeBytes
            // was set.
            var msgOperationResult = new MimeOperationResult();
            // The caller's error is cleared at the start, so a leftover message from an earlier
            // call cannot be mistaken for a failure of this one.
            error = string.Empty;
            try
            {
                m_objLogger?.WriteLog("[INFO] GetMimeContent started. userId=" + UserId + ", messageId=" + MessageId, "GetMimeContent");
                // The $value segment asks Graph for the message's raw MIME content instead of its
                // JSON representation.
                string endpoint = ServiceUrls.Graph + "/v1.0/users/" + UserId + "/messages/" + MessageId + "/$value";
                var client = new RestClient(endpoint);
                string lamdaError = string.Empty;
                // Each attempt fetches a token and builds a new GET request; a token failure
                // becomes a synthetic 401 that is reported like an API failure below.
                RestResponse objResponse = RetryHelper.ExecuteWithRetry(() =>
                {
                    string token = m_objTokenHandler.GetToken(ref lamdaError);
                    if (!string.IsNullOrEmpty(lamdaError))
                    {
                        m_objLogger?.WriteLog("[ERROR] Token generation failed. userId=" + UserId + ", Error=" + lamdaError, "GetMimeContent");
                        return new RestResponse { StatusCode = HttpStatusCode.Unauthorized, Content = lamdaError };
                    }
                    var request = new RestRequest(endpoint, Method.Get);
                    request.AddHeader("Authorization", $"Bearer {token}");
                    // Asks for the RFC 822 form, matching the raw content the $value endpoint
                    // returns.
                    request.AddHeader("Accept", "message/rfc822");
                    m_objLogger?.WriteLog("[INFO] Sending request to fetch MIME content.", "GetMimeContent");
                    return client.Execute(request);
                }, ref error, m_objLogger, m_ctrl);

                if (!string.IsNullOrEmpty(lamdaError))
                {
                    error = lamdaError;
                    m_objLogger?.WriteLog("[ERROR] Token error after retry. userId=" + UserId + ", Error=" + lamdaError, "GetMimeContent");
                }

                // After a token failure the synthetic 401 lands here, and its body, the token
                // error, becomes ErrorMessage.
                if (!objResponse.IsSuccessful)
                {
                    msgOperationResult.IsSuccess = false;
                    msgOperationResult.ErrorMessage = objResponse.Content;
                    m_objLogger?.WriteLog(
                        string.Format("[ERROR] GetMimeContent API failed. Status={0}, Error={1}",
                            objResponse.StatusCode,
                            objResponse.Content),
                        "GetMimeContent");
                    return msgOperationResult;
                }
                msgOperationResult.IsSuccess = true;
                // RawBytes is used rather than the string Content, so the MIME is handed on byte
                // for byte for ConvertMimeToMapi.
                msgOperationResult.MimeBytes = objResponse.RawBytes;
                m_objLogger?.WriteLog(
                    string.Format("[SUCCESS] MIME content fetched. messageId={0}, Size={1}",
                        MessageId,
                        objResponse.RawBytes?.Length),
                    "GetMimeContent");
                return msgOperationResult;
            }
            catch (Exception ex)
            {
                // On an exception the result carries the message and the exception itself, and the
                // ref error gets the same message.
                msgOperationResult.IsSuccess = false;
                msgOperationResult.ErrorMessage = ex.Message;
                msgOperationResult.Exception = ex;
                error = ex.Message;
                m_objLogger?.WriteLog(
                    string.Format("[EXCEPTION] GetMimeContent failed. userId={0}, messageId={1}, Error={2}",
                        UserId,
                        MessageId,
                        ex),
                    "GetMimeContent");
                return msgOperationResult;
            }
        }

        #region Mailfolders

        /// <summary>
        /// To create mail folder in destination mailbox
        /// </summary>
        /// <param name="Name"></param>
        /// <param name="ParentFolderId"></param>
        /// <param name="UserId"></param>
        /// <param name="Error"></param>
        /// <returns></returns>
        public string CreateFolder(string Name, string ParentFolderId, string UserId, ref string Error)
        {
            // Empty string means no folder was created. Every return path hands back this
            // variable, so callers test it for empty rather than for null.
            string FolderId = "";
            try
            {
                // Both checks run before any network call, so invalid input fails fast with Error
                // set.
                if (string.IsNullOrWhiteSpace(UserId))
                {
                    Error = "UserId cannot be null or empty.";
                    m_objLogger?.WriteLog("[ERROR] CreateFolder called with invalid UserId.", "CreateFolder");
                    return FolderId;
                }
                if (string.IsNullOrWhiteSpace(Name))
                {
                    Error = "Folder name cannot be null or empty.";
                    m_objLogger?.WriteLog("[ERROR] CreateFolder called with empty Name.", "CreateFolder");
                    return FolderId;
                }
                string rooturl;
                // With no parent id the folder is created at the top level of the mailbox;
                // otherwise it becomes a child of the given folder.
                if (string.IsNullOrEmpty(ParentFolderId))
                {
                    rooturl = "/v1.0/users/" + UserId + "/mailfolders";
                    m_objLogger?.WriteLog("[INFO] Creating root mail folder.", "CreateFolder");
                }
                else
                {
                    rooturl = "/v1.0/users/" + UserId + "/mailfolders/" + ParentFolderId + "/childFolders";
                    m_objLogger?.WriteLog("[INFO] Creating child folder under parentFolderId=" + ParentFolderId, "CreateFolder");
                }
                // Serialised by AddJsonBody into a body carrying only the displayName property.
                var body = new { displayName = Name };
                // Up to three attempts. Attempt indexes 1 and 2 first sleep attempt times 10
                // seconds, that is 10 and then 20 seconds, and a throttled attempt adds its own
                // wait on top.
                int attempts = 3;
                for (int attempt = 0; attempt < attempts; attempt++)
                {
                    try
                    {
                        // Error is reset on each attempt, so after the loop it describes only the
                        // last attempt that set it.
                        Error = null;
                        m_objLogger?.WriteLog(string.Format("[DEBUG] CreateFolder attempt {0}", attempt + 1), "CreateFolder");

                        // Wait before retry
                        if (attempt > 0) Thread.Sleep(attempt * 10000);

                        // A token failure skips straight to the next attempt without any request.
                        // Three token failures in a row leave Error holding the last token error.
                        string token = m_objTokenHandler.GetToken(ref Error);
                        if (!string.IsNullOrEmpty(Error))
                        {
                            m_objLogger?.WriteLog("[ERROR] Token generation failed. userId=" + UserId + ", Error=" + Error, "CreateFolder");
                            continue;
                        }
                        // A new client and request are built per attempt, using the relative path
                        // against the Graph base address.
                        var client = new RestClient(ServiceUrls.Graph);
                        var request = new RestSharp.RestRequest(rooturl, Method.Post);
                        request.AddHeader("Authorization", $"Bearer {token}");
                        request.AddHeader("Content-Type", "application/json");
                        request.AddJsonBody(body);

                        m_objLogger?.WriteLog("[DEBUG] Sending request to: " + ServiceUrls.Graph + rooturl + ", Name=" + Name, "CreateFolder");

                        var response = client.Execute(request);

                        // On success the folder id is read from the response body and the loop
                        // stops; any later attempts are skipped.
                        if (response.IsSuccessful)
                        {
                            dynamic result = JsonConvert.DeserializeObject(response.Content);
                            FolderId = result.id;
                            m_objLogger?.WriteLog(string.Format("[SUCCESS] Folder created. folderId={0}, attempt={1}", FolderId, attempt + 1), "CreateFolder");
                            break; // Success - exit retry
                        }
                        else
                        {
                            // Every failed response first waits until ConnectivityGuard reports
                            // the internet available, using the shared logger and controller,
                            // before the status is inspected.
                            ConnectivityGuard.WaitUntilInternetAvailable(m_objLogger, m_ctrl);
                            // Uses the response body and falls back to RestSharp's error message
                            // when there is no body, such as when the request never reached the
                            // server.
                            Error = response.Content ?? response.ErrorMessage;
                            m_objLogger?.WriteLog(string.Format("[ERROR] CreateFolder failed. Attempt={0}, Status={1}, Response={2}", attempt + 1, response.StatusCode, Error), "CreateFolder");

                            // The double negation reads as: the status is BadRequest, NotFound,
                            // Unauthorized or Forbidden. For example, a 404 stops the loop at
                            // once, while a 500 or 429 goes on to another attempt.
                            if (!(response.StatusCode != System.Net.HttpStatusCode.BadRequest && response.StatusCode != System.Net.HttpStatusCode.NotFound && response.StatusCode != System.Net.HttpStatusCode.Unauthorized) ||
                                response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                            {
                                m_objLogger?.WriteLog(string.Format("[ERROR] Non-retryable status {0}. Stopping retries.", response.StatusCode), "CreateFolder");
                                break; // Don't retry for these errors
                            }

                            // For throttling, wait based on Retry-After if present
                            if (response.StatusCode == (System.Net.HttpStatusCode)429)
                            {
                                // The Retry-After header is looked up case-insensitively; if it is
                                // missing or not a whole number of seconds, 30 seconds is used.
                                var retryAfter = response.Headers?.FirstOrDefault(h => h.Name.Equals("Retry-After", StringComparison.OrdinalIgnoreCase));
                                int waitSeconds = 30;
                                if (retryAfter != null && int.TryParse(retryAfter.Value?.ToString(), out int secs))
                                {
                                    waitSeconds = secs;
                                }
                                m_objLogger?.WriteLog(string.Format("[WARN] Throttled. Retrying after {0} seconds.", waitSeconds), "CreateFolder");
                                // This wait also happens after the third attempt, just before the
                                // loop ends without a folder.
                                Thread.Sleep(waitSeconds * 1000);
                            }
                        }
                    }
                    catch (Exception exInner)
                    {
                        // Exceptions inside an attempt are only logged. Error keeps whatever that
                        // attempt had set before the throw, and the loop goes on to the next
                        // attempt.
                        m_objLogger?.WriteLog(string.Format("[EXCEPTION] CreateFolder attempt {0} failed. Error={1}", attempt + 1, exInner), "CreateFolder");
                    }
                }

                // An empty FolderId after the loop means all attempts failed or a non-retryable
                // status stopped them.
                if (string.IsNullOrEmpty(FolderId))
                    m_objLogger?.WriteLog("[ERROR] CreateFolder failed after all retries. userId=" + UserId + ", name=" + Name, "CreateFolder");
                return FolderId;
            }
            catch (Exception ex)
            {
                // Reached only for exceptions outside the per-attempt try; FolderId is still empty
                // here.
                Error = ex.Message;
                m_objLogger?.WriteLog(string.Format("[EXCEPTION] CreateFolder outer catch. userId={0}, Error={1}", UserId, ex), "CreateFolder");
                return FolderId;
            }
        }

        /// <summary>
        /// To get mail folders from source mailbox
        /// </summary>
        /// <param name="error"></param>
        /// <param name="userId"></param>
        /// <param name="folderId"></param>
        /// <returns></returns>
        public List<MailFolder> GetMailFolders(ref string error, string userId, string folderId)
        {
            // The list is built up page by page; on failure the folders collected so far are
            // returned, with error set.
            error = string.Empty;
            List<MailFolder> mailFolders = new List<MailFolder>();
            try
            {
                // Without a folder id the top-level folders are listed; otherwise the children of
                // that folder are. Either way Graph is asked for 50 folders per page.
                string url =
                    string.IsNullOrEmpty(folderId)
                        ? $"{ServiceUrls.Graph}/v1.0/users/{userId}/mailFolders?$top=50"
                        : $"{ServiceUrls.Graph}/v1.0/users/{userId}/mailFolders/{folderId}/childFolders?$top=50";

                m_objLogger?.WriteLog(
                    string.IsNullOrEmpty(folderId)
                        ? "[INFO] Fetching root mail folders."
                        : "[INFO] Fetching child folders for folderId=" + folderId,
                    "GetMailFolders");

                // Counts pages only for the log. For example, 120 folders arrive as pages of 50,
                // 50 and 20, with nextLink missing after the third.
                int pageCount = 0;

                // The loop ends when a page has no next link, or early when a request fails.
                while (!string.IsNullOrEmpty(url))
                {
                    pageCount++;
                    m_objLogger?.WriteLog(
                        string.Format("[DEBUG] Processing mail folder page {0}. URL={1}", pageCount, url),
                        "GetMailFolders");

                    // Reset for each page, so a token error from an earlier page does not carry
                    // over.
                    string lamdaError = string.Empty;
                    RestResponse response = RetryHelper.ExecuteWithRetry(() =>
                    {
                        string jwt = m_objTokenHandler.GetToken(ref lamdaError);
                        if (!string.IsNullOrEmpty(lamdaError))
                        {
                            m_objLogger?.WriteLog("[ERROR] Token error. userId=" + userId + ", Error=" + lamdaError, "GetMailFolders");
                            return new RestResponse { StatusCode = HttpStatusCode.Unauthorized, Content = lamdaError };
                        }
                        // The lambda reads the loop's current url, which is either the first-page
                        // URL or the previous page's next link, and builds a fresh client for it.
                        var client = new RestClient(url);
                        var request = new RestRequest();
                        request.AddHeader("Authorization", $"Bearer {jwt}");
                        return client.ExecuteGet(request);
                    }, ref error, m_objLogger, m_ctrl);

                    if (!string.IsNullOrEmpty(lamdaError))
                    {
                        error = lamdaError;
                        m_objLogger?.WriteLog("[ERROR] Token error after retry. userId=" + userId + ", Error=" + lamdaError, "GetMailFolders");
                    }

                    // A failed page, including a synthetic 401 from a token failure, stops paging,
                    // and the folders already gathered are returned with error set.
                    if (!response.IsSuccessful)
                    {
                        error = response.Content;
                        m_objLogger?.WriteLog(
                            string.Format(
                                "[ERROR] GetMailFolders API failed. Status={0}, Error={1}",
                                response.StatusCode,
                                response.Content),
                            "GetMailFolders");
                        return mailFolders;
                    }

                    // The page is deserialised into a response type that exposes value and
                    // NextLink, so paging follows that type's mapping of the next-link field.
                    var result = JsonConvert.DeserializeObject<GraphMailFolderResponse>(response.Content);

                    // A page that is empty or has no value list adds nothing and is logged; paging
                    // still continues if a next link is present.
                    if (result?.value != null && result.value.Count > 0)
                    {
                        mailFolders.AddRange(result.value);
                        m_objLogger?.WriteLog(
                            string.Format("[INFO] Fetched {0} folders. Total={1}",
                                result.value.Count,
                                mailFolders.Count),
                            "GetMailFolders");
                    }
                    else
                    {
                        m_objLogger?.WriteLog(
                            "[DEBUG] No folders found in this page.",
                            "GetMailFolders");
                    }

                    // The next link is used as an absolute URL in the next round; when it is
                    // missing, url becomes null and the loop ends.
                    url = result?.NextLink;

                    if (!string.IsNullOrEmpty(url))
                        m_objLogger?.WriteLog(
                            "[DEBUG] Moving to next folder page.",
                            "GetMailFolders");
                    else
                        m_objLogger?.WriteLog(
                            "[INFO] No more folder pages.",
                            "GetMailFolders");
                }

                m_objLogger?.WriteLog(
                    string.Format("[SUCCESS] GetMailFolders completed. Total={0}, userId={1}",
                        mailFolders.Count,
                        userId),
                    "GetMailFolders");

                // Reached only after a page without a next link, so this is the full folder list
                // at the requested level.
                return mailFolders;
            }
            catch (Exception ex)
            {
                // On an exception, such as JSON that does not parse, the partial list is returned
                // with the exception message as error.
                error = ex.Message;
                m_objLogger?.WriteLog(
                    string.Format("[EXCEPTION] GetMailFolders failed. userId={0}, Error={1}",
                        userId,
                        ex),
                    "GetMailFolders");
                return mailFolders;
            }
        }
        #endregion


        #region Mails

        /// <summary>
        /// Get list of items including folder Id, createddatetime received.
        /// </summary>
        /// <param name="UserId"></param>
        /// <param name="FolderId"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        public MessageOperationResult GetMessages(string UserId, string FolderId, ref string error)
        {
            // Messages are gathered in a local list that is only attached to the result once all
            // pages have been read.
            var msgOperationResult = new MessageOperationResult();
            List<MailMessageInfo> mailMessageList = new List<MailMessageInfo>();
            error = string.Empty;

            try
            {
                // Only id and createdDateTime are requested, which keeps each page small; the
                // paging loop then follows Graph's next links.
                string nextUrl = ServiceUrls.Graph + "/v1.0/users/" + UserId + "/mailFolders/" + FolderId +
                                 "/messages?$select=id,createdDateTime";

                // Track paging progress
                int pageCount = 0;

                while (!string.IsNullOrEmpty(nextUrl))
                {
                    pageCount++;
                    m_objLogger?.WriteLog(
                        string.Format("[DEBUG] Processing message page {0}. URL={1}", pageCount, nextUrl),
                        "GetMessages");

                    // The client is rooted at the Graph v1.0 address, so the request below strips
                    // that prefix from each URL to get a relative resource.
                    var client = new RestClient(ServiceUrls.Graph + "/v1.0");
                    string lamdaError = string.Empty;
                    // A token failure inside the lambda becomes a synthetic 401, which the
                    // IsSuccessful check below then reports as an API failure.
                    RestResponse response = RetryHelper.ExecuteWithRetry(() =>
                    {
                        string token = m_objTokenHandler.GetToken(ref lamdaError);
                        if (!string.IsNullOrEmpty(lamdaError))
                        {
                            m_objLogger?.WriteLog("[ERROR] Token generation failed. userId=" + UserId + ", Error=" + lamdaError, "GetMessages");
                            return new RestResponse { StatusCode = HttpStatusCode.Unauthorized, Content = lamdaError };
                        }
                        // For example, a next link beginning with the Graph v1.0 base address
                        // leaves only the "/users/..." part, which is resolved against the
                        // client's base.
                        var request = new RestRequest(nextUrl.Replace(ServiceUrls.Graph + "/v1.0", ""), Method.Get);
                        request.AddHeader("Authorization", $"Bearer {token}");
                        request.AddHeader("Accept", "application/json");
                        m_objLogger?.WriteLog("[INFO] Sending request to Graph API for messages.", "GetMessages");
                        return client.Execute(request);
                    }, ref error, m_objLogger, m_ctrl);

                    if (!string.IsNullOrEmpty(lamdaError))
                    {
                        error = lamdaError;
                        m_objLogger?.WriteLog("[ERROR] Token error after retry. userId=" + UserId + ", Error=" + lamdaError, "GetMessages");
                    }

                    // A failed page ends the whole call, and the messages from earlier pages are
                    // not returned, since Data is assigned only after the loop.
                    if (!response.IsSuccessful)
                    {
                        msgOperationResult.IsSuccess = false;
                        msgOperationResult.ErrorMessage = response.Content;
                        m_objLogger?.WriteLog(
                            string.Format("[ERROR] GetMessages API failed. Status={0}, Error={1}",
                                response.StatusCode,
                                response.Content),
                            "GetMessages");
                        return msgOperationResult;
                    }

                    // The page is parsed as a JSON object; a body that is not valid JSON throws
                    // and is reported by the outer catch.
                    var data = JObject.Parse(response.Content);
                    int itemsInPage = 0;

                    try
                    {
                        // If the page has no value array, iterating the null token throws, and the
                        // catch below reports the whole call as failed.
                        foreach (var item in data["value"])
                        {
                            try
                            {
                                // DateTime.Parse throws for a missing or unparsable
                                // createdDateTime. That single item is then skipped by the
                                // per-item catch and not counted in itemsInPage.
                                mailMessageList.Add(new MailMessageInfo
                                {
                                    MessageId = item["id"]?.ToString(),
                                    CreatedDateTime = DateTime.Parse(item["createdDateTime"]?.ToString())
                                });

                                itemsInPage++;
                            }
                            catch
                            {
                                // swallow individual item parse failure
                            }
                        }

                        m_objLogger?.WriteLog(
                            string.Format("[INFO] Fetched {0} messages in page {1}. Total={2}",
                                itemsInPage, pageCount, mailMessageList.Count),
                            "GetMessages");
                    }
                    catch (Exception innerEx)
                    {
                        // Reached only when the page as a whole cannot be iterated; the result
                        // carries the exception, and the ref error gets its message.
                        msgOperationResult.IsSuccess = false;
                        msgOperationResult.ErrorMessage = innerEx.Message;
                        msgOperationResult.Exception = innerEx;
                        error = innerEx.Message;
                        m_objLogger?.WriteLog(
                            string.Format("[ERROR] Parsing failed. userId={0}, folderId={1}, Error={2}",
                                UserId,
                                FolderId,
                                innerEx),
                            "GetMessages");
                        return msgOperationResult;
                    }

                    // Graph's absolute next link becomes the next URL; when there is none the loop
                    // ends.
                    nextUrl = data["@odata.nextLink"]?.ToString();

                    if (!string.IsNullOrEmpty(nextUrl))
                    {
                        m_objLogger?.WriteLog(
                            "[DEBUG] Moving to next message page.",
                            "GetMessages");
                    }
                    else
                    {
                        m_objLogger?.WriteLog(
                            "[INFO] No more message pages.",
                            "GetMessages");
                    }
                }

                // Success is set only after every page has been read, and the full list is
                // attached at the same time.
                msgOperationResult.IsSuccess = true;
                msgOperationResult.Data = mailMessageList;

                m_objLogger?.WriteLog(
                    string.Format("[SUCCESS] GetMessages completed. Total={0}, userId={1}",
                        mailMessageList.Count,
                        UserId),
                    "GetMessages");

                return msgOperationResult;
            }
            catch (Exception outerEx)
            {
                // Any other exception fails the whole call and drops the messages collected so
                // far.
                msgOperationResult.IsSuccess = false;
                msgOperationResult.ErrorMessage = outerEx.Message;
                msgOperationResult.Exception = outerEx;
                error = outerEx.Message;
                m_objLogger?.WriteLog(
                    string.Format("[EXCEPTION] GetMessages failed. userId={0}, folderId={1}, Error={2}",
                        UserId,
                        FolderId,
                        outerEx),
                    "GetMessages");
                return msgOperationResult;
            }
        }

        /// <summary>
        /// Get the list of message ids and created date-times of a folder.
        /// </summary>
        public List<MailMessageInfo> GetMailItemList(string userId, string folderId, ref string error)
        {
            // The result object is used only as a holder here; the method returns its Data, which
            // is assigned only on the success path at the end.
            var msgOperationResult = new MessageOperationResult();
            List<MailMessageInfo> mailMessageList = new List<MailMessageInfo>();
            error = string.Empty;

            try
            {
                // Starts from a path relative to the client's Graph v1.0 base, unlike GetMessages,
                // which starts from the full URL.
                string nextUrl = "/users/" + userId + "/mailFolders/" + folderId +
                                 "/messages?$select=id,createdDateTime";

                int pageCount = 0;

                while (!string.IsNullOrEmpty(nextUrl))
                {
                    pageCount++;
                    m_objLogger?.WriteLog(
                        string.Format("[DEBUG] Processing mail page {0}. URL={1}", pageCount, nextUrl),
                        "GetMailItemList");

                    string lamdaError = string.Empty;
                    RestResponse response = RetryHelper.ExecuteWithRetry(() =>
                    {
                        string token = m_objTokenHandler.GetToken(ref lamdaError);
                        if (!string.IsNullOrEmpty(lamdaError))
                        {
                            m_objLogger?.WriteLog("[ERROR] Token generation failed. userId=" + userId + ", Error=" + lamdaError, "GetMailItemList");
                            return new RestResponse { StatusCode = HttpStatusCode.Unauthorized, Content = lamdaError };
                        }
                        // A new client rooted at Graph v1.0 is built on each attempt; nextUrl is
                        // always relative by the time it gets here.
                        var client = new RestClient(ServiceUrls.Graph + "/v1.0");
                        var request = new RestRequest(nextUrl, Method.Get);
                        request.AddHeader("Authorization", $"Bearer {token}");
                        request.AddHeader("Accept", "application/json");
                        m_objLogger?.WriteLog("[INFO] Sending request to Graph API for mail fetch.", "GetMailItemList");
                        return client.Execute(request);
                    }, ref error, m_objLogger, m_ctrl);

                    if (!string.IsNullOrEmpty(lamdaError))
                    {
                        error = lamdaError;
                        m_objLogger?.WriteLog("[ERROR] Token error after retry. userId=" + userId + ", Error=" + lamdaError, "GetMailItemList");
                    }

                    if (!response.IsSuccessful)
                    {
                        msgOperationResult.IsSuccess = false;
                        msgOperationResult.ErrorMessage = response.Content;
                        m_objLogger?.WriteLog(
                            string.Format("[ERROR] GetMailItemList API failed. Status={0}, Error={1}",
                                response.StatusCode,
                                response.Content),
                            "GetMailItemList");
                        // Data has not been assigned on this path, so the caller gets whatever
                        // MessageOperationResult starts with, not the ids gathered from earlier
                        // pages, while error keeps what RetryHelper or the token step set.
                        return msgOperationResult.Data;
                    }

                    var data = JObject.Parse(response.Content);
                    int itemsInPage = 0;

                    try
                    {
                        // A page without a value array makes the foreach throw, and the catch
                        // below ends the call.
                        foreach (var item in data["value"])
                        {
                            try
                            {
                                mailMessageList.Add(new MailMessageInfo
                                {
                                    MessageId = item["id"]?.ToString(),
                                    CreatedDateTime = DateTime.Parse(item["createdDateTime"]?.ToString())
                                });

                                itemsInPage++;
                            }
                            catch
                            {
                                // swallow per-item failure; continue with remaining items on this page
                            }
                        }

                        m_objLogger?.WriteLog(
                            string.Format("[INFO] Fetched {0} messages in page {1}. Total={2}",
                                itemsInPage, pageCount, mailMessageList.Count),
                            "GetMailItemList");
                    }
                    catch (Exception ex)
                    {
                        msgOperationResult.IsSuccess = false;
                        msgOperationResult.ErrorMessage = ex.Message;
                        msgOperationResult.Exception = ex;
                        error = ex.Message;
                        m_objLogger?.WriteLog(
                            string.Format("[ERROR] Parsing failed. userId={0}, folderId={1}, Error={2}",
                                userId,
                                folderId,
                                ex),
                            "GetMailItemList");
                        // The reason for the failure reaches the caller only through the ref
                        // error, since the return value is the unassigned Data.
                        return msgOperationResult.Data;
                    }

                    // The next link arrives as an absolute URL and is made relative just below
                    // before the next request.
                    nextUrl = data["@odata.nextLink"]?.ToString();

                    if (!string.IsNullOrEmpty(nextUrl))
                    {
                        m_objLogger?.WriteLog(
                            "[DEBUG] Moving to next mail page.",
                            "GetMailItemList");
                        // Strips the Graph v1.0 base so the next request's resource is relative to
                        // the client base, as the first path is.
                        nextUrl = nextUrl.Replace(ServiceUrls.Graph + "/v1.0", "");
                    }
                    else
                    {
                        m_objLogger?.WriteLog(
                            "[INFO] No more mail pages.",
                            "GetMailItemList");
                    }
                }

                // Data is assigned only here, so only a run through every page returns the
                // collected list.
                msgOperationResult.IsSuccess = true;
                msgOperationResult.Data = mailMessageList;

                m_objLogger?.WriteLog(
                    string.Format("[SUCCESS] GetMailItemList completed. Total={0}, userId={1}, folderId={2}",
                        mailMessageList.Count,
                        userId,
                        folderId),
                    "GetMailItemList");

                // Returns the same list that was built in mailMessageList, now attached to the
                // result.
                return msgOperationResult.Data;
            }
            catch (Exception ex)
            {
                // The ref error carries the message, and the return value is Data, which is
                // unassigned on this path too.
                msgOperationResult.IsSuccess = false;
                msgOperationResult.ErrorMessage = ex.Message;
                msgOperationResult.Exception = ex;
                error = ex.Message;
                m_objLogger?.WriteLog(
                    string.Format("[EXCEPTION] GetMailItemList failed. userId={0}, folderId={1}, Error={2}",
                        userId,
                        folderId,
                        ex),
                    "GetMailItemList");
                return msgOperationResult.Data;
            }
        }
        #endregion

        /// <summary>
        /// folderId defaults to null, so a call with only the user id lists the mailbox's top-level
        /// folders.
        /// </summary>
        public List<MailFolder> GetFolders(ref string error, string userId, string folderId = null)
        {
            // Passes every argument through unchanged, including the ref error, so paging and
            // error handling are those of GetMailFolders.
            return GetMailFolders(ref error, userId, folderId);
        }
    }
}
