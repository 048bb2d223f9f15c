/*
 * Reads and writes a user's contacts and contact folders through the Graph REST API. Every call
 * follows one pattern: a lambda fetches a bearer token from the TokkenHandler and sends one
 * RestSharp request, RetryHelper.ExecuteWithRetry runs that lambda with the shared logger and
 * ExecutionController, and the response decides between a result and an error string written to
 * the ref parameter. The listing methods follow NextLink pages until none is left and return
 * whatever they gathered even when a page fails. UploadContact cleans a Contact before posting it,
 * and CreateFolder and GetFolders wrap the folder methods in simpler signatures.
 */
using CommonAPI;
using LocalOprations;
using LocalOprations.PstToO365;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MOCommunicator
{
    public class ContactOprations: IContactDestination, IDestinationProvider
    {
        /// <summary>
        /// Beta endpoint root used by GetContactItemsList, UploadContact and CreateContactFolder;
        /// GetContactFolders and GetContactItemsListInResponse build v1.0 URLs from
        /// ServiceUrls.Graph instead. Being an expression-bodied property, it is rebuilt on each
        /// access.
        /// </summary>
        private static string BaseUrl => ServiceUrls.Graph + "/beta";
        /// <summary>
        /// Passed to every RetryHelper.ExecuteWithRetry call this class makes.
        /// </summary>
        private ExecutionController m_ctrl;
        /// <summary>
        /// May be null; every log call goes through ?. so a missing logger only silences output.
        /// </summary>
        private LogGenerator m_objLogger = null;
        private CExecutionHandlerForBackend m_CExeHandler = null;
        /// <summary>
        /// Queried inside each request lambda, so every attempt RetryHelper makes calls GetToken
        /// again.
        /// </summary>
        private TokkenHandler m_objTokenHandler = null;

        /// <summary>
        /// Only stores the collaborators; no request is sent until a method is called.
        /// </summary>
        public ContactOprations(TokkenHandler objTokenHandler, LogGenerator objLogger,ExecutionController ctrl)
        {
            m_objLogger = objLogger;
            m_objTokenHandler = objTokenHandler;
            m_ctrl = ctrl;

        }
        /// <summary>
        /// Without folderId it lists the top-level contact folders, with it the direct children of
        /// that folder. Only one level is read per call, so nested folders need a further call per
        /// child id.
        /// </summary>
        public List<GraphContactFolder> GetContactFolders(
    ref string error,
    string userId,
    string folderId = null)
        {
            var allFolders = new List<GraphContactFolder>();

            try
            {
                m_objLogger?.WriteLog($"[INFO] GetContactFolders started. userId={userId}, folderId={folderId}");

                string url;

                if (string.IsNullOrEmpty(folderId))
                {
                    // Root folders come 50 per page, child folders up to 999, so a large root
                    // listing takes more round trips.
                    url = $"{ServiceUrls.Graph}/v1.0/users/{userId}/contactFolders?$top=50";
                    m_objLogger?.WriteLog("[INFO] Fetching root contact folders.");
                }
                else
                {
                    url = $"{ServiceUrls.Graph}/v1.0/users/{userId}/contactFolders/{folderId}/childFolders?$top=999";
                    m_objLogger?.WriteLog($"[INFO] Fetching child folders for folderId={folderId}");
                }

                // Counts pages only for the debug log; the loop itself ends when a page has no
                // NextLink.
                int pageCount = 0;

                // Example: 120 root folders at 50 per page arrive as pages of 50, 50 and 20; the
                // third page has no NextLink, so url becomes null and the loop stops after three
                // requests.
                while (!string.IsNullOrEmpty(url))
                {
                    pageCount++;
                    m_objLogger?.WriteLog($"[DEBUG] Processing folder page {pageCount}. URL={url}");

                    // Filled by GetToken inside the lambda; the separate ref error is the one
                    // handed to RetryHelper.
                    string lamdaError = string.Empty;
                    var response = RetryHelper.ExecuteWithRetry(
                        () =>
                        {
                            // A token failure becomes a synthetic 401 response with the token
                            // error as content, so it reaches the same failure path below as a
                            // rejected HTTP call.
                            var token = m_objTokenHandler.GetToken(ref lamdaError);
                            if (!string.IsNullOrEmpty(lamdaError))
                            {
                                m_objLogger?.WriteLog($"[ERROR] Token error. userId={userId}, Error={lamdaError}");
                                return new RestResponse
                                {
                                    StatusCode = System.Net.HttpStatusCode.Unauthorized,
                                    Content = lamdaError
                                };
                            }
                            // A new client is built per attempt from the current url, which
                            // already holds the full query string or NextLink; the request adds
                            // only the bearer header.
                            var client = new RestClient(url);
                            var request = new RestRequest();
                            request.AddHeader("Authorization", $"Bearer {token}");
                            return client.ExecuteGet(request);
                        }
                        , ref error
                        ,m_objLogger
                        ,m_ctrl);

                    // On the first failed page the method stops, copies the response body into
                    // error and returns the folders gathered so far, so callers must check error
                    // rather than rely on the list being empty.
                    if (!response.IsSuccessful)
                    {
                        error = response.Content;
                        m_objLogger?.WriteLog($"[ERROR] GetContactFolders API failed. Status={response.StatusCode}, Error={response.Content}");
                        return allFolders;
                    }

                    // An empty body yields a null result; the ?. checks below then treat it as an
                    // empty last page.
                    var result = JsonConvert.DeserializeObject<GraphContactFolderResponse>(response.Content);

                    if (result?.value != null && result.value.Count > 0)
                    {
                        allFolders.AddRange(result.value);
                        m_objLogger?.WriteLog($"[INFO] Fetched {result.value.Count} folders. Total={allFolders.Count}");
                    }
                    else
                    {
                        m_objLogger?.WriteLog("[DEBUG] No folders found in this page.");
                    }

                    if (!string.IsNullOrEmpty(result?.NextLink))
                    {
                        m_objLogger?.WriteLog("[DEBUG] Moving to next folder page.");
                    }
                    else
                    {
                        m_objLogger?.WriteLog("[INFO] No more folder pages.");
                    }

                    // NextLink is a complete URL carrying its own paging token, so it replaces url
                    // whole instead of being appended.
                    url = result?.NextLink;
                }

                m_objLogger?.WriteLog($"[SUCCESS] GetContactFolders completed. Total folders={allFolders.Count}, userId={userId}");
            }
            catch (Exception ex)
            {
                // Exceptions such as a JSON failure also end paging; the partial list is still
                // returned with error set to the message.
                error = ex.Message;
                m_objLogger?.WriteLog($"[EXCEPTION] GetContactFolders failed. userId={userId}, Error={ex}");
            }

            return allFolders;
        }

        /// <summary>
        /// Lists contacts from the beta endpoint, 100 per page with $select=*. With no folderId it
        /// reads the user's default contacts, otherwise only those in the given folder. Paging and
        /// early return on failure work as in GetContactFolders.
        /// </summary>
        public List<Contact> GetContactItemsList(
     ref string error,
     string userId,
     string folderId = null)
        {
            // Cleared first so a caller reusing one error variable sees only this call's outcome.
            error = string.Empty;
            var allContacts = new List<Contact>();
            string fields = "$top=100&$select=*";

            try
            {
                m_objLogger?.WriteLog("[INFO] GetContactItemsList started. userId=" + userId + ", folderId=" + folderId);

                string url;
                if (string.IsNullOrEmpty(folderId))
                {
                    // Beta endpoint here, while GetContactItemsListInResponse builds the same
                    // paths against v1.0.
                    url = $"{BaseUrl}/users/{userId}/contacts?{fields}";
                    m_objLogger?.WriteLog("[INFO] Fetching contacts from root folder.");
                }
                else
                {
                    url = $"{BaseUrl}/users/{userId}/contactFolders/{folderId}/contacts?{fields}";
                    m_objLogger?.WriteLog("[INFO] Fetching contacts from folderId=" + folderId);
                }

                int pageCount = 0;

                while (!string.IsNullOrEmpty(url))
                {
                    pageCount++;
                    m_objLogger?.WriteLog($"[DEBUG] Processing contact page {pageCount}. URL={url}");

                    string lamdaError = string.Empty;
                    var response = RetryHelper.ExecuteWithRetry(
                        () =>
                        {
                            // Each attempt fetches a token again; a token failure returns a
                            // synthetic 401 that the IsSuccessful check below turns into an early
                            // return.
                            var token = m_objTokenHandler.GetToken(ref lamdaError);

                            if (!string.IsNullOrEmpty(lamdaError))
                            {
                                m_objLogger?.WriteLog("[ERROR] Token error. userId=" + userId + ", Error=" + lamdaError);
                                return new RestResponse
                                {
                                    StatusCode = System.Net.HttpStatusCode.Unauthorized,
                                    Content = lamdaError
                                };
                            }

                            var client = new RestClient(url);
                            var request = new RestRequest();
                            request.AddHeader("Authorization", $"Bearer {token}");
                            return client.ExecuteGet(request);
                        }
                        , ref error
                        , m_objLogger
                        , m_ctrl)
                        ;

                    // Stops at the first failed page, leaving the contacts already collected in
                    // the returned list and the response body in error.
                    if (!response.IsSuccessful)
                    {
                        error = response.Content;
                        m_objLogger?.WriteLog(
                            $"[ERROR] GetContactItemsList API failed. Status={response.StatusCode}, Error={response.Content}");
                        return allContacts;
                    }

                    var result = JsonConvert.DeserializeObject<GraphContactResponse>(response.Content);

                    if (result?.value != null && result.value.Count > 0)
                    {
                        for (int i = 0; i < result.value.Count; i++)
                        {
                            try
                            {
                                allContacts.Add(result.value[i]);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    else
                    {
                        m_objLogger?.WriteLog("[DEBUG] No contacts found in this page.");
                    }

                    // A missing NextLink, or a null result from an empty body, ends the loop.
                    url = result?.NextLink;
                }

                m_objLogger?.WriteLog(
                    $"[SUCCESS] GetContactItemsList completed. Total contacts={allContacts.Count}, userId={userId}");
            }
            catch (Exception ex)
            {
                error = ex.Message;
                m_objLogger?.WriteLog($"[EXCEPTION] GetContactItemsList failed. userId={userId}, Error={ex}");
            }

            return allContacts;
        }

        /// <summary>
        /// Same paging and failure handling as GetContactItemsList, but against the v1.0 endpoint
        /// and with per-page counts and next-page decisions logged.
        /// </summary>
        public List<Contact> GetContactItemsListInResponse(
             ref string error,
             string userId,
             string folderId = null)
        {
            error = string.Empty;
            var allContacts = new List<Contact>();
            string fields = "$top=100&$select=*";

            try
            {
                m_objLogger?.WriteLog("[INFO] GetContactItemsList started. userId=" + userId + ", folderId=" + folderId);

                string url;
                if (string.IsNullOrEmpty(folderId))
                {
                    url = $"{ServiceUrls.Graph}/v1.0/users/{userId}/contacts?{fields}";
                    m_objLogger?.WriteLog("[INFO] Fetching contacts from root folder.");
                }
                else
                {
                    url = $"{ServiceUrls.Graph}/v1.0/users/{userId}/contactFolders/{folderId}/contacts?{fields}";
                    m_objLogger?.WriteLog("[INFO] Fetching contacts from folderId=" + folderId);
                }

                int pageCount = 0;

                while (!string.IsNullOrEmpty(url))
                {
                    pageCount++;
                    m_objLogger?.WriteLog($"[DEBUG] Processing contact page {pageCount}. URL={url}");

                    string lamdaError = string.Empty;
                    var response = RetryHelper.ExecuteWithRetry(
                        () =>
                        {
                    var token = m_objTokenHandler.GetToken(ref lamdaError);

                    if (!string.IsNullOrEmpty(lamdaError))
                    {
                        m_objLogger?.WriteLog(
                            "[ERROR] Token error. userId=" + userId + ", Error=" + lamdaError);
                                return new RestResponse
                        {
                            StatusCode = System.Net.HttpStatusCode.Unauthorized,
                            Content = lamdaError
                        };
                    }

                    var client = new RestClient(url);
                    var request = new RestRequest();
                    request.AddHeader("Authorization", $"Bearer {token}");

                            return client.ExecuteGet(request);
                        }
                        ,ref error
                        , m_objLogger
                        , m_ctrl);

                    // Returns early with the partial list; error holds the raw response body,
                    // which after a token failure is the token error text.
                    if (!response.IsSuccessful)
                    {
                        error = response.Content;
                        m_objLogger?.WriteLog(
                            $"[ERROR] GetContactItemsList API failed. Status={response.StatusCode}, Error={response.Content}");
                        return allContacts;
                    }

                    var result = JsonConvert.DeserializeObject<GraphContactResponse>(response.Content);

                    if (result?.value != null && result.value.Count > 0)
                    {
                        // Whole pages are appended at once; for 237 contacts the logged totals run
                        // 100, 200, 237.
                        allContacts.AddRange(result.value);
                        m_objLogger?.WriteLog($"[INFO] Fetched {result.value.Count} contacts. Total={allContacts.Count}");
                    }
                    else
                    {
                        m_objLogger?.WriteLog("[DEBUG] No contacts found in this page.");
                    }

                    if (!string.IsNullOrEmpty(result?.NextLink))
                    {
                        m_objLogger?.WriteLog(
                            "[DEBUG] Moving to next contact page.");
                    }
                    else
                    {
                        m_objLogger?.WriteLog(
                            "[INFO] No more contact pages.");
                    }

                    url = result?.NextLink;
                }

                m_objLogger?.WriteLog(
                    $"[SUCCESS] GetContactItemsList completed. Total contacts={allContacts.Count}, userId={userId}");
            }
            catch (Exception ex)
            {
                error = ex.Message;
                m_objLogger?.WriteLog($"[EXCEPTION] GetContactItemsList failed. userId={userId}, Error={ex}");
            }

            return allContacts;
        }


        /// <summary>
        /// Creates one contact in the user's default contacts or in folderId and returns the id
        /// Graph assigns, or null with error set in most failure cases. The passed Contact is
        /// changed in place before sending, so its cleared fields are gone for the caller too.
        /// </summary>
        public string UploadContact(Contact contact, string userId, string folderId, ref string error)
        { try
            {

                m_objLogger?.WriteLog("[INFO] UploadContact started. userId=" + userId + ", folderId=" + folderId);
                // Validation
                if (contact == null)
                {
                    error = "Contact is null.";
                    m_objLogger?.WriteLog("[ERROR] UploadContact failed. Reason: " + error + ", userId=" + userId);
                    return null;
                }

                // Checked after the null contact, so a null contact reports that error even when
                // userId is also missing.
                if (string.IsNullOrWhiteSpace(userId))
                {
                    error = "User ID is missing.";
                    m_objLogger?.WriteLog("[ERROR] UploadContact failed. Reason: " + error);
                    return null;
                }

                // Clear server-assigned fields, drop empty collections and duplicate phones,
                // then rebuild contact.personalNotes as plain text.
                contact.Id = null;
                // A new item gets these values from the server; with WhenWritingNull below, each
                // nulled field is left out of the request body entirely.
                contact.ODataEtag = null;
                contact.changeKey = null;
                contact.createdDateTime = null;
                contact.lastModifiedDateTime = null;
                contact.parentFolderId = null;
                // mobilePhone and businessPhones are cleared too, so phone numbers reach the new
                // contact only through the phones collection.
                contact.mobilePhone = null;
                contact.businessPhones = null;
                // The single email address properties are cleared; addresses are sent only through
                // emailAddresses.
                contact.primaryEmailAddress = null;
                contact.secondaryEmailAddress = null;
                contact.tertiaryEmailAddress = null;

                // Blank, Unspecified and NotSpecified, in any letter case, become null so no
                // gender is sent; any other value passes through unchanged.
                if (string.IsNullOrWhiteSpace(contact.gender) ||
                    contact.gender.Equals("Unspecified", StringComparison.OrdinalIgnoreCase) ||
                    contact.gender.Equals("NotSpecified", StringComparison.OrdinalIgnoreCase))
                    contact.gender = null;

                // Empty lists become null so the serializer omits them instead of writing empty
                // arrays; a null list stays null, since ?.Count then yields null, which is not
                // equal to 0.
                if (contact.emailAddresses?.Count == 0) contact.emailAddresses = null;
                if (contact.phones?.Count == 0) contact.phones = null;
                if (contact.businessPhones?.Count == 0) contact.businessPhones = null;
                if (contact.postalAddresses?.Count == 0) contact.postalAddresses = null;
                if (contact.imAddresses?.Count == 0) contact.imAddresses = null;
                if (contact.websites?.Count == 0) contact.websites = null;
                if (contact.children?.Count == 0) contact.children = null;
                if (contact.categories?.Count == 0) contact.categories = null;

                // Keeps only phones with both a number and a type, then the first phone of each
                // type ignoring case. Example: home 111, Home 222, mobile with a blank number and
                // work 333 become home 111 and work 333; if none survive, phones becomes null.
                if (contact.phones != null)
                {
                    contact.phones = contact.phones
                        .Where(p => !string.IsNullOrWhiteSpace(p?.Number) && !string.IsNullOrWhiteSpace(p?.Type))
                        .GroupBy(p => p.Type, StringComparer.OrdinalIgnoreCase)
                        .Select(g => g.First())
                        .ToList();
                    if (contact.phones.Count == 0) contact.phones = null;
                }

                contact.personalNotes = ContactTextHelper.StripToPlainText(contact.personalNotes);

                // Serialize contact to JSON
                string jsonBody = System.Text.Json.JsonSerializer.Serialize(contact, new JsonSerializerOptions
                {
                    WriteIndented = true,
                    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
                });

                // jsonBody leaves out every null property because of WhenWritingNull, so the
                // clearing above decides which fields Graph receives.
                m_objLogger?.WriteLog($"[DEBUG] Contact serialized. JSON size={ jsonBody ?.Length } bytes");
                m_objLogger?.WriteLog("[DEBUG] JSON body:\n" + jsonBody);

                // Build endpoint
                string url = string.IsNullOrWhiteSpace(folderId)
                    ? $"/users/{userId}/contacts"
                    : $"/users/{userId}/contactFolders/{folderId}/contacts";

                // The path starts with a slash and is combined with the beta BaseUrl given to the
                // client below.
                m_objLogger?.WriteLog($"[INFO] POST {url}");

                // One client serves every retry attempt; only the request, carrying a freshly
                // fetched token, is rebuilt per attempt.
                var client = new RestClient(BaseUrl);
                string lambdaError = string.Empty;

                var response = RetryHelper.ExecuteWithRetry(
                    () =>
                    {
                        var token = m_objTokenHandler.GetToken(ref lambdaError);
                        if (!string.IsNullOrEmpty(lambdaError))
                        {
                            m_objLogger?.WriteLog("[ERROR] Token failed. userId=" + userId + ", Error=" + lambdaError);
                            return new RestResponse
                            {
                                StatusCode = System.Net.HttpStatusCode.Unauthorized,
                                Content = lambdaError
                            };
                        }

                        // Built inside the lambda so each attempt sends a new request object with
                        // the current token and the same JSON body.
                        var request = new RestRequest(url, Method.Post);
                        request.AddHeader("Authorization", $"Bearer {token}");
                        request.AddHeader("Content-Type", "application/json");
                        request.AddStringBody(jsonBody, DataFormat.Json);
                        return client.Execute(request);
                    }
                 ,ref error
                 , m_objLogger
                 , m_ctrl);

                // Any non-success result, including the synthetic 401 from a token failure, ends
                // the upload with a null id and the status and body in error.
                if (!response.IsSuccessful)
                {
                    error = $"Graph API Error: {response.StatusCode} - {response.Content}";
                    m_objLogger?.WriteLog("[ERROR] UploadContact failed. userId=" + userId + ", " +
                        $"Status={response.StatusCode}, Body={response.Content}");
                    return null;
                }

                // Deserialize response
                var contactResponse = JsonConvert.DeserializeObject<Contact>(response.Content);

                // A success response without an id returns null, and error keeps whatever value it
                // had after the retry call.
                if (contactResponse == null || string.IsNullOrWhiteSpace(contactResponse.Id))
                {
                    m_objLogger?.WriteLog("[ERROR] Deserialization failed or Id missing. Response: " + response.Content);
                    return null;
                }

                m_objLogger?.WriteLog("[SUCCESS] Contact uploaded. userId=" + userId + ", contactId=" + contactResponse.Id);
                return contactResponse.Id;
            }
            catch (Exception ex)
            {
                // Any exception, for example from serialization, becomes a null return with error
                // prefixed by Exception:.
                error = $"Exception: {ex.Message}";
                m_objLogger?.WriteLog($"[Exception] UploadContact: {error}\n{ex.StackTrace}");
                return null;
            }
        }

        private string ConvertToJson(Contact contact)
        {
            string result = "";
            try
            {
                JObject jsonObject = JObject.FromObject(contact);
                RemoveEmptyProperties(jsonObject);
                result = jsonObject.ToString(Formatting.Indented);
            }
            catch (Exception) { }
            return result;
        }

        private static void RemoveEmptyProperties(JToken token)
        {
            try
            {
                if (token.Type == JTokenType.Object)
                {
                    var props = token.Children<JProperty>().ToList();
                    foreach (var prop in props)
                    {
                        RemoveEmptyProperties(prop.Value);

                        bool isNullOrEmpty = prop.Value.Type == JTokenType.Null ||
                                             (prop.Value.Type == JTokenType.String && string.IsNullOrWhiteSpace((string)prop.Value)) ||
                                             (prop.Value.Type == JTokenType.Array && !prop.Value.HasValues) ||
                                             (prop.Value.Type == JTokenType.Object && !prop.Value.HasValues);

                        if (isNullOrEmpty)
                        {
                            prop.Remove();
                        }
                    }
                }
                else if (token.Type == JTokenType.Array)
                {
                    var items = token.Children().ToList();
                    foreach (var item in items)
                    {
                        RemoveEmptyProperties(item);

                        bool isNullOrEmpty = item.Type == JTokenType.Null ||
                                             (item.Type == JTokenType.String && string.IsNullOrWhiteSpace((string)item)) ||
                                             (item.Type == JTokenType.Object && !item.HasValues);

                        if (isNullOrEmpty)
                        {
                            item.Remove();
                        }
                    }
                }
            }
            catch (Exception) { }
        }


        /// <summary>
        /// Creates a new contact folder either in the root or inside a parent folder.
        /// </summary>
        public string CreateContactFolder(ref string errorMessage, string userId, string displayName, string parentFolderId = null)
        {
            // Reset before validation, so a blank userId or displayName returns null with only
            // that message set.
            errorMessage = string.Empty;

            try
            {
                if (string.IsNullOrWhiteSpace(userId))
                {
                    errorMessage = "User ID is required.";
                    return null;
                }

                if (string.IsNullOrWhiteSpace(displayName))
                {
                    errorMessage = "Display name is required.";
                    return null;
                }

                m_objLogger?.WriteLog("[INFO] CreateContactFolder userId=" + userId + ", displayName=" + displayName + ", parentFolderId=" + parentFolderId);

                var client = new RestClient(BaseUrl);

                // No leading slash, and the path is resolved against the beta BaseUrl of the
                // client. Without parentFolderId the folder is created at the top level, otherwise
                // as a child of that folder.
                string url = string.IsNullOrEmpty(parentFolderId)
                    ? $"users/{userId}/contactFolders"
                    : $"users/{userId}/contactFolders/{parentFolderId}/childFolders";

                string lamdaError = string.Empty;
                var response = RetryHelper.ExecuteWithRetry(
                    () =>
                    {
                        // The request is built before the token is fetched, on every attempt; a
                        // token failure returns a synthetic 401 that falls into the IsSuccessful
                        // check below.
                        var request = new RestRequest(url, Method.Post);
                        request.AddHeader("Content-Type", "application/json");
                        var token = m_objTokenHandler.GetToken(ref lamdaError);
                        if (!string.IsNullOrEmpty(lamdaError))
                        {
                            m_objLogger?.WriteLog("[ERROR] Token failed. userId=" + userId + ", err=" + lamdaError);
                            return new RestResponse
                            {
                                StatusCode = System.Net.HttpStatusCode.Unauthorized,
                                Content = lamdaError
                            };
                        }
                        request.AddHeader("Authorization", $"Bearer {token}");
                        // The body holds only the name, for example {"displayName":"Clients"}.
                        request.AddJsonBody(new { displayName = displayName });
                        return client.Execute(request);
                    }
                    , ref errorMessage
                    , m_objLogger
                    , m_ctrl);

                // 409 is tested before IsSuccessful so an existing folder of that name yields the
                // fixed text Conflict, letting callers tell it apart from other failures; no id is
                // returned in that case.
                if (response.StatusCode == HttpStatusCode.Conflict)
                {
                    m_objLogger?.WriteLog("[WARN] CreateContactFolder 409 Conflict — folder already exists. userId=" + userId + ", displayName=" + displayName);
                    errorMessage = "Conflict";
                    return null;
                }

                if (!response.IsSuccessful)
                {
                    errorMessage = $"Graph API Error: {response.StatusCode} - {response.Content}";
                    m_objLogger?.WriteLog($"[ERROR] CreateContactFolder failed. userId={userId}, Status={response.StatusCode}, Content={response.Content}");
                    return null;
                }

                var jsonResponse = JObject.Parse(response.Content);
                // If a success body has no id field the method returns an empty string, not null.
                string folderId = jsonResponse["id"]?.ToString() ?? string.Empty;

                m_objLogger?.WriteLog("[SUCCESS] Contact folder created. userId=" + userId + ", folderId=" + folderId + ", displayName=" + displayName);
                return folderId;
            }
            catch (Exception ex)
            {
                // Exceptions, including a parse failure on a success body, return null with the
                // message in errorMessage.
                errorMessage = ex.Message;
                m_objLogger?.WriteLog("[ERROR] CreateContactFolder exception. userId=" + userId + ", err=" + ex.Message);
                return null;
            }
        }


        /// <summary>
        /// Reorders arguments for callers that pass displayName first and error last; results,
        /// including the Conflict text, are those of CreateContactFolder.
        /// </summary>
        public string CreateFolder(string displayName, string parentFolderId, string userId, ref string error)
        {
            return CreateContactFolder(ref error, userId, displayName, parentFolderId);
        }
        /// <summary>
        /// Exposes contact folders as MailFolder objects carrying only Id and DisplayName, one
        /// level at a time like GetContactFolders; after an API failure the folders read before it
        /// are still returned with error set.
        /// </summary>
        public List<MailFolder> GetFolders(ref string error, string userId, string folderId = null)
        {
            var Resfolders = new List<MailFolder>();
            var folders = GetContactFolders(ref error , userId, folderId);
            folders.ForEach(f => { Resfolders.Add(new MailFolder() { Id = f.id , DisplayName = f.displayName  }); });
            if(folders == null)return null;
            return Resfolders;
            
        }
    }
}
