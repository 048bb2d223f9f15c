/*
 * Gets app-only OAuth tokens from the login service by posting the tenant's client id and secret,
 * and keeps one cache per scope. GetToken returns the Graph token, and GetExchangeService wraps
 * the EWS token in an ExchangeService aimed at ServiceUrls.Ews. Both go through Acquire. Under one
 * lock, Acquire either returns a cached token that is still valid or requests a new one and stores
 * it with an expiry five minutes early.
 */
using CommonAPI;
using Microsoft.Exchange.WebServices.Data;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;

namespace MOCommunicator
{
    /// <summary>
    /// App-only (client credentials) tokens of one tenant: one for Graph and one for EWS, each
    /// cached until five minutes before it expires.
    /// </summary>
    public class TokkenHandler
    {
        /// <summary>
        /// ".default" asks for every application permission granted to the app registration for
        /// that resource.
        /// </summary>
        private const string GraphScope = "https://graph.microsoft.com/.default";
        private const string EwsScope = "https://outlook.office365.com/.default";

        private readonly string m_tenantId;
        private readonly string m_clientId;
        private readonly string m_clientSecret;
        private readonly LogGenerator m_objLogger;
        /// <summary>
        /// One lock guards both caches, so concurrent callers never send two token requests at
        /// once.
        /// </summary>
        private readonly object m_lock = new object();
        private CachedToken m_graph = new CachedToken();
        private CachedToken m_ews = new CachedToken();

        public TokkenHandler(string tenantId, string clientId, string clientSecret, LogGenerator logger)
        {
            m_tenantId = tenantId;
            m_clientId = clientId;
            m_clientSecret = clientSecret;
            m_objLogger = logger;
        }

        /// <summary>Graph access token; on failure returns null and sets error (left as is on success).</summary>
        public string GetToken(ref string error)
        {
            string token = Acquire(GraphScope, m_graph, out string failure);
            // error is only written on failure, so a message already in it survives a successful
            // call.
            if (token == null) error = failure;
            return token;
        }

        /// <summary>An EWS service authenticated with an app token; null with error set on failure.</summary>
        public ExchangeService GetExchangeService(out string error)
        {
            string token = Acquire(EwsScope, m_ews, out error);
            if (token == null) return null;
            // Acquire leaves error null on success; it is set to empty here so callers get a
            // non-null string.
            error = string.Empty;
            return new ExchangeService(ExchangeVersion.Exchange2013_SP1)
            {
                Url = new Uri(ServiceUrls.Ews),
                Credentials = new OAuthCredentials(token)
            };
        }

        private string Acquire(string scope, CachedToken cache, out string error)
        {
            error = null;
            lock (m_lock)
            {
                // A cached token is reused only while the current UTC time is before its early
                // expiry.
                if (cache.Token != null && DateTime.UtcNow < cache.ValidUntil) return cache.Token;
                try
                {
                    using var client = new RestClient(ServiceUrls.Login);
                    var request = new RestRequest(Uri.EscapeDataString(m_tenantId ?? string.Empty) + "/oauth2/v2.0/token", Method.Post);
                    request.AddParameter("client_id", m_clientId ?? string.Empty);
                    request.AddParameter("client_secret", m_clientSecret ?? string.Empty);
                    request.AddParameter("scope", scope);
                    request.AddParameter("grant_type", "client_credentials");
                    RestResponse response = client.Execute(request);

                    JObject body = null;
                    // A body that is not JSON is ignored here, so the status check below still
                    // reports the failure.
                    try { body = string.IsNullOrWhiteSpace(response.Content) ? null : JObject.Parse(response.Content); } catch (Exception) { }
                    string token = body?["access_token"]?.ToString();
                    if (!response.IsSuccessful || string.IsNullOrEmpty(token))
                    {
                        // The reason is chosen in this order: the service's error_description,
                        // then its error code, then the transport error, then the raw body.
                        string reason = body?["error_description"]?.ToString() ?? body?["error"]?.ToString()
                                        ?? response.ErrorMessage ?? response.Content;
                        error = $"Token request failed ({(int)response.StatusCode}): {reason}";
                        m_objLogger?.WriteLog("[ERROR] " + error + ", scope=" + scope, "GetToken");
                        return null;
                    }

                    // Without a readable expires_in, the token is assumed to last an hour.
                    if (!int.TryParse(body["expires_in"]?.ToString(), out int seconds)) seconds = 3600;
                    cache.Token = token;
                    // Example: an expires_in of 3599 gives a cache life of 3299 seconds. An
                    // expires_in under 300 puts ValidUntil in the past, so the next call fetches a
                    // new token.
                    cache.ValidUntil = DateTime.UtcNow.AddSeconds(seconds - 300);
                    m_objLogger?.WriteLog($"[INFO] Token acquired. scope={scope}, expiresIn={seconds}s", "GetToken");
                    return token;
                }
                catch (Exception ex)
                {
                    error = "Token request failed: " + ex.Message;
                    m_objLogger?.WriteLog("[EXCEPTION] " + error + ", scope=" + scope, "GetToken");
                    return null;
                }
            }
        }

        private class CachedToken
        {
            public string Token;
            public DateTime ValidUntil;
        }
    }
}
