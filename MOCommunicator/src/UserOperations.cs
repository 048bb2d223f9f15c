/*
 * Checks whether a mailbox user exists in the destination tenant with a Graph v1.0 GET of the user
 * by address, using a bearer token the caller supplies.
 */
using CommonAPI;
using RestSharp;
using System;
using System.Net;

namespace MOCommunicator
{
    /// <summary>User lookups in the destination tenant.</summary>
    public class UserOperations
    {
        private readonly LogGenerator m_objLogger;

        public UserOperations(LogGenerator logger)
        {
            m_objLogger = logger;
        }

        /// <summary>
        /// True when Graph knows the mailbox user; false with error set when it answers 404 or the
        /// lookup fails.
        /// </summary>
        public bool UserExists(string email, string token, ref string error)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(email))
                {
                    error = "User email is empty.";
                    return false;
                }
                if (string.IsNullOrEmpty(token))
                {
                    // An error already set is kept, so the earlier cause is reported rather than
                    // this generic text.
                    if (string.IsNullOrEmpty(error)) error = "No access token.";
                    return false;
                }

                using var client = new RestClient(ServiceUrls.Graph);
                // The address is trimmed and escaped so that it forms one path segment.
                var request = new RestRequest("/v1.0/users/" + Uri.EscapeDataString(email.Trim()), Method.Get);
                request.AddHeader("Authorization", "Bearer " + token);
                request.AddHeader("Accept", "application/json");
                RestResponse response = client.Execute(request);

                // Only 200 counts as found; 404 and every other status fall through to false.
                if (response.StatusCode == HttpStatusCode.OK) return true;
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    error = "User not found: " + email;
                    m_objLogger?.WriteLog("[WARN] " + error, "UserExists");
                    return false;
                }
                // For other statuses the response body is preferred over the transport message,
                // since the body carries Graph's error detail.
                error = $"User lookup failed ({(int)response.StatusCode}): {response.Content ?? response.ErrorMessage}";
                m_objLogger?.WriteLog("[ERROR] " + error + ", user=" + email, "UserExists");
                return false;
            }
            catch (Exception ex)
            {
                // Network and client exceptions end here, so the method reports false instead of
                // throwing.
                error = "User lookup failed: " + ex.Message;
                m_objLogger?.WriteLog("[EXCEPTION] " + error + ", user=" + email, "UserExists");
                return false;
            }
        }
    }
}
