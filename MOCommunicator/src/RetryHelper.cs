/*
 * Runs an EWS or REST call repeatedly, deciding per failure whether another attempt can help.
 * Before each attempt, CheckCanContinue consults the optional ExecutionController for stop and
 * pause. After a failure the code may retry; most retry paths first wait on ConnectivityGuard
 * until it returns, then sleep. The EWS overload without a result gives up on any
 * ServiceResponseException, the result-returning one retries every exception, and the REST wrapper
 * sorts failures by status code. All waits block the calling thread with Thread.Sleep.
 */
using Microsoft.Exchange.WebServices.Data;
using RestSharp;
using System;
using System.Linq;
using System.Net;
using System.Threading;

using LocalOprations;
using System.Net.Http;
using CommonAPI;



namespace MOCommunicator
{
    public class RetryHelper
    {
        /// <summary>
        /// Returns true only when action completes. A failed earlier attempt leaves its message in
        /// error even if a later attempt succeeds. Catch clauses are tried in order, so the
        /// filtered ServiceResponseException cases must stay above the unfiltered one, which must
        /// stay above catch (Exception). Only exceptions outside ServiceResponseException are
        /// retried: with maxRetries 3 and the default delay, two failures cost about 20 seconds of
        /// sleep plus any connectivity wait before the third try.
        /// </summary>
        public static bool ExecuteWithRetryEWS(Action action, ref string error, LogGenerator logger,
        PstToO365.ExecutionController ctrl = null, int maxRetries = 3, int defaultDelayMs = 10000)
        {
            error = null;

            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                // Runs before every attempt, the first included, so a stop requested during a
                // sleep is seen before the next call.
                if (!CheckCanContinue(ctrl, logger, ref error)) return false;

                try
                {
                    action();
                    return true;
                }
                catch (ServiceResponseException sre) when (sre.ErrorCode == ServiceError.ErrorFolderExists)
                {
                    // "Folder already exists" — not retried.
                    error = "Conflict";
                    // The fixed text Conflict matches what ExecuteWithRetry reports for a REST
                    // 409, so callers can check one value for an existing folder.
                    logger?.WriteLog("[WARN] EWS ErrorFolderExists — not retrying.", 103, "ExecuteWithRetryEWS");
                    return false;
                }
                catch (ServiceResponseException sre) when (sre.ErrorCode == ServiceError.ErrorItemNotFound)
                {
                    // "The specified object was not found in the store." Never retry: the
                    // error is deterministic.
                    error = "ItemNotFound: " + sre.Message;
                    logger?.WriteLog("[WARN] EWS ErrorItemNotFound — not retrying.", 112, "ExecuteWithRetryEWS");
                    return false;
                }
                catch (ServiceResponseException sre) when (
                    sre.ErrorCode == (ServiceError)208 ||
                    sre.ErrorCode == (ServiceError)276 ||
                    sre.ErrorCode == (ServiceError)275 ||
                    sre.ErrorCode == (ServiceError)31 ||
                    sre.ErrorCode == (ServiceError)342 ||
                    sre.ErrorCode == (ServiceError)271)
                {
                    // Deterministic failures: the request itself is wrong. Retrying with the
                    // same inputs can only repeat the same error — fail fast instead of burning
                    // the whole retry budget on every item.
                    error = $"InvalidData [{sre.ErrorCode}]: {sre.Message}";
                    logger?.WriteLog($"[WARN] EWS {sre.ErrorCode} — invalid data, not retrying.", 127, "ExecuteWithRetryEWS");
                    return false;
                }
                catch (ServiceResponseException sre) when (
                    sre.ErrorCode == ServiceError.ErrorAccessDenied ||
                    sre.ErrorCode == (ServiceError)307 ||
                    sre.ErrorCode == (ServiceError)108)
                {
                    // Access failures won't clear by hammering the same call.
                    error = $"AccessDenied [{sre.ErrorCode}]: {sre.Message}";
                    logger?.WriteLog($"[WARN] EWS {sre.ErrorCode} — access/permission issue, not retrying.", 138, "ExecuteWithRetryEWS");
                    return false;
                }
                catch (ServiceResponseException sre) when (
                    sre.ErrorCode == (ServiceError)304 ||
                    sre.ErrorCode == (ServiceError)262 ||
                    sre.ErrorCode == (ServiceError)263)
                {
                    error = $"Mailbox [{sre.ErrorCode}]: {sre.Message}";
                    logger?.WriteLog($"[WARN] EWS {sre.ErrorCode} — mailbox issue, not retrying.", 149, "ExecuteWithRetryEWS");
                    return false;
                }
                catch (ServiceResponseException sre) when (sre.ErrorCode == ServiceError.ErrorQuotaExceeded)
                {
                    error = $"QuotaExceeded [{sre.ErrorCode}]: {sre.Message}";
                    logger?.WriteLog($"[WARN] EWS {sre.ErrorCode} — quota exceeded, not retrying.", 159, "ExecuteWithRetryEWS");
                    return false;
                }
                catch (ServiceResponseException sre)
                {
                    // ANY other structured EWS error is treated as permanent.
                    error = $"EWS [{sre.ErrorCode}]: {sre.Message}";
                    logger?.WriteLog($"[WARN] EWS ServiceResponseException [{sre.ErrorCode}] — not retrying. {sre.Message}", 168, "ExecuteWithRetryEWS");
                    return false;
                }
                catch (Exception ex)
                {
                    // The connectivity wait comes before error is written. On the last attempt the
                    // method returns without sleeping.
                    ConnectivityGuard.WaitUntilInternetAvailable(logger, ctrl);

                    error = $"Attempt {attempt} - Exception: {ex.Message}";
                    logger?.WriteLog($"[ERROR] Exception attempt {attempt}: {ex.Message}", 179, "ExecuteWithRetryEWS");

                    if (attempt < maxRetries)
                    {
                        Thread.Sleep(defaultDelayMs);
                    }
                    else
                    {
                        return false;
                    }
                }
            }

            // Reached only when maxRetries is below 1, since every pass otherwise returns or
            // sleeps; the caller then gets false with error still null.
            return false;
        }

        // Overload that returns result
        public static T ExecuteWithRetryEWS<T>(Func<T> action, ref string error, LogGenerator logger,
            PstToO365.ExecutionController ctrl = null,
            int maxRetries = 3, int defaultDelayMs = 10000) where T : class
        {
            // Unlike the void overload, no EWS error ends the loop early. ServerBusyException, a
            // ServiceResponseException subtype, gets its own backoff, and every other exception,
            // structured EWS errors included, is retried after defaultDelayMs. Failure returns
            // null, so a null produced by action itself cannot be told apart from a failure by the
            // return value alone.
            error = null;

            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                if (!CheckCanContinue(ctrl, logger, ref error)) return null;

                try
                {
                    logger?.WriteLog($"[INFO] EWS attempt {attempt} started.", 207, "ExecuteWithRetryEWS");
                    T result = action();
                    logger?.WriteLog($"[INFO] EWS attempt {attempt} succeeded.", 211, "ExecuteWithRetryEWS");
                    return result;
                }
                catch (ServerBusyException sbe)
                {
                    ConnectivityGuard.WaitUntilInternetAvailable(logger, ctrl);

                    // The server's own backoff wins when positive. For example,
                    // BackOffMilliseconds 0 gives the 10000 ms default, while 30000 waits 30
                    // seconds.
                    int backOffMs = sbe.BackOffMilliseconds > 0 ? sbe.BackOffMilliseconds : defaultDelayMs;
                    error = $"Attempt {attempt} - Server busy: {sbe.Message}";
                    logger?.WriteLog($"[WARN] Server busy on attempt {attempt}. Retrying after {backOffMs}ms.", 223, "ExecuteWithRetryEWS");

                    if (attempt < maxRetries)
                    {
                        Thread.Sleep(backOffMs);
                    }
                    else
                    {
                        logger?.WriteLog($"[ERROR] Operation failed after {maxRetries} attempts.", 231, "ExecuteWithRetryEWS");
                        return null;
                    }
                }
                catch (Exception ex)
                {
                    ConnectivityGuard.WaitUntilInternetAvailable(logger, ctrl);

                    error = $"Attempt {attempt} - Exception: {ex.Message}";
                    // Interpolating ex logs the whole exception with its stack trace, where the
                    // void overload logs only the message.
                    logger?.WriteLog($"[ERROR] Exception on attempt {attempt}: {ex}", 239, "ExecuteWithRetryEWS");

                    if (attempt < maxRetries)
                    {
                        Thread.Sleep(defaultDelayMs);
                    }
                    else
                    {
                        return null;
                    }
                }
            }

            // Reached only when maxRetries is below 1.
            return null;
        }

        /// <summary>
        /// Returns true at once without a controller. Otherwise stop is tested both before and
        /// after WaitIfPaused, so a stop requested while paused ends the run too. Each case writes
        /// its own message to error, so callers can tell which check ended it.
        /// </summary>
        private static bool CheckCanContinue(PstToO365.ExecutionController ctrl, LogGenerator logger, ref string error)
        {
            if (ctrl == null) return true;

            ctrl.CheckExecutionState();
            if (ctrl.ShouldStop())
            {
                logger?.WriteLog("Job stopped. Exiting EWS execution.", 266, "CheckCanContinue");
                error = "Execution stopped by user.";
                return false;
            }

            ctrl.WaitIfPaused();

            if (ctrl.ShouldStop())
            {
                logger?.WriteLog("Job stopped during pause. Exiting EWS execution.", 275, "CheckCanContinue");
                error = "Execution stopped during pause.";
                return false;
            }

            return true;
        }


        /// <summary>
        /// Returns the RestResponse for the caller to inspect. Null means the controller stopped
        /// the run before an attempt; an empty new RestResponse means a stop during the
        /// connectivity wait, or that the last attempt threw. Unlike the EWS overloads, error is
        /// not cleared on entry, only on success.
        /// </summary>
        public static RestResponse ExecuteWithRetry(Func<RestResponse> action,
            ref string error, LogGenerator logger,
            PstToO365.ExecutionController ctrl = null,
            int maxRetries = 3, int defaultDelayMs = 10000)
        {
            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                if (!CheckCanContinue(ctrl, logger, ref error)) return null;

                try
                {
                    // If action returns null, reading StatusCode below throws, so the catch block
                    // treats it as an exception and retries.
                    var response = action();

                    // 401 = token expired
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        ConnectivityGuard.WaitUntilInternetAvailable(logger, ctrl);
                        logger?.WriteLog($"Token expired (401). Attempt {attempt}/{maxRetries}.", 313, "ExecuteWithRetry");

                        // attempt < maxRetries, so with maxRetries 3 attempts 1 and 2 sleep and
                        // retry; attempt 3 returns the 401.
                        if (attempt < maxRetries)
                        {
                            Thread.Sleep(defaultDelayMs);
                            continue;
                        }
                        error = "Unauthorized: Token could not be refreshed.";
                        return response;
                    }

                    // Success clears any message left by an earlier failed attempt.
                    if (response != null && response.IsSuccessful)
                    {
                        error = null;
                        return response;
                    }

                    // Failed — wait for internet before deciding to retry or give up
                    ConnectivityGuard.WaitUntilInternetAvailable(logger, ctrl);

                    // If Stop was pressed while waiting for internet, exit now — do NOT retry
                    if (ctrl != null && ctrl.ShouldStop())
                    {
                        error = "Job stopped during connectivity wait.";
                        return new RestResponse();
                    }

                    error = $"Attempt {attempt} failed. " +
                            $"Status: {response?.StatusCode}, " +
                            $"Message: {response?.ErrorMessage}";

                    logger?.WriteLog($"[Error] {error}", 347, "ExecuteWithRetry");

                    bool isRateLimitError = response != null && response.StatusCode == (HttpStatusCode)429;
                    bool isServerError = response != null && response.StatusCode == HttpStatusCode.ServiceUnavailable;
                    bool isException = response != null && response.ErrorException != null;
                    bool isTimeout = response != null && response.StatusCode == 0;
                    bool isBadRequest = response?.StatusCode == HttpStatusCode.BadRequest;
                    bool isPageLoadError = response != null && response.ResponseStatus != ResponseStatus.Completed;

                    // A StatusCode of 0 means no HTTP status was received. Example: a 500 that
                    // completed with no ErrorException matches none of these flags and is returned
                    // at once, while a 503 is retried. 429 is not in this set and waits only
                    // through its own branch below.
                    bool shouldRetry = isServerError || isTimeout || isException || isPageLoadError;
                    // 409 Conflict = resource already exists, retrying won't help.
                    // Return immediately so caller can handle it as already-exists.
                    bool isConflict = response != null && response.StatusCode == HttpStatusCode.Conflict;

                    // Tested before the 429 and retry checks, so a 409 is never retried even when
                    // ResponseStatus is not Completed.
                    if (isConflict)
                    {
                        error = "Conflict";
                        logger?.WriteLog($"[Conflict] 409 — folder already exists, not retrying.", 365, "ExecuteWithRetry");
                        return response;
                    }

                    if (isRateLimitError)
                    {
                        int delayMs = defaultDelayMs;
                        if (response.Headers != null &&
                            response.Headers.Any(h => h.Name.Equals("Retry-After", StringComparison.OrdinalIgnoreCase)))
                        {
                            var retryAfterHeader = response.Headers.First(h => h.Name.Equals("Retry-After", StringComparison.OrdinalIgnoreCase));
                            // Only a whole number of seconds parses: Retry-After 30 becomes 30000
                            // ms, while a date form or a missing value keeps defaultDelayMs.
                            if (int.TryParse(retryAfterHeader.Value?.ToString(), out int retryAfterSec))
                                delayMs = retryAfterSec * 1000;
                        }

                        logger?.WriteLog($"[Throttle] 429 received. Waiting {delayMs}ms before retry {attempt}/{maxRetries}.", 384, "ExecuteWithRetry");

                        // On the last attempt a 429 falls through instead. The retry test below
                        // then fails on attempt < maxRetries, so the 429 response itself is
                        // returned.
                        if (attempt < maxRetries)
                        {
                            Thread.Sleep(delayMs);
                            continue;
                        }
                    }

                    // Only retry on real network/server/timeout issues — not on client errors
                    if (shouldRetry && attempt < maxRetries)
                    {
                        logger?.WriteLog($"[Retry] Attempt {attempt}/{maxRetries} failed. Retrying in {defaultDelayMs}ms.", 396, "ExecuteWithRetry");
                        Thread.Sleep(defaultDelayMs);
                        continue;
                    }

                    // BadRequest (400) — don't retry
                    if (isBadRequest)
                    {
                        // Returns the same response as the line after the branch; the branch only
                        // adds the log entry.
                        logger?.WriteLog("[BadRequest] 400 — not retrying. " + error, 404, "ExecuteWithRetry");
                        return response;
                    }

                    return response;
                }
                catch (Exception ex)
                {
                    // Wait for internet before retrying after an exception
                    ConnectivityGuard.WaitUntilInternetAvailable(logger, ctrl);

                    error = $"Attempt {attempt} exception: {ex.Message}";
                    logger?.WriteLog($"[Exception] {error}", 415, "ExecuteWithRetry");

                    // On the final attempt the note is appended, yet the sleep below still runs
                    // before the loop ends and the empty RestResponse is returned.
                    if (attempt == maxRetries)
                        error += " Max retries reached.";

                    Thread.Sleep(defaultDelayMs);
                }
            }

            // Reached after an exception on the last attempt or when maxRetries is below 1. The
            // caller gets a new RestResponse, with error holding the last message, or whatever it
            // held on entry when no attempt ran.
            return new RestResponse();
        }


    }
}
