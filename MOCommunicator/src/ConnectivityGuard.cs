/*
 * Blocks the calling thread until the network is reachable. It polls every five seconds until a
 * probe request to ServiceUrls.Probe answers with HTTP 204 No Content. WaitUntilInternetAvailable
 * drives the loop and an ExecutionController can cut it short, while IsInternetAvailable checks
 * for an up network interface before it spends an HTTP call on the probe.
 */
using CommonAPI;
using System;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;


namespace MOCommunicator
{
    public static class ConnectivityGuard
    {
        /// <summary>
        /// Shared by every probe so repeated checks reuse one client; the five-second timeout
        /// bounds how long a single probe can hang before it counts as offline.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(5)
        };

        /// <summary>
        /// Blocks (infinitely) until internet connection is available.
        /// </summary>
        public static void WaitUntilInternetAvailable(LogGenerator logger, LocalOprations.PstToO365.ExecutionController ctrl = null)
        {
            // Set on the first failed probe so the lost and restored messages are logged once per
            // outage, not on every five-second pass.
            bool wasOffline = false;

            while (true)
            {
                try
                {
                    // The stop check runs before each probe, so a stop request ends the wait
                    // within about one sleep interval even while offline.
                    if (ctrl != null)
                    {
                        ctrl.CheckExecutionState();
                        if (ctrl.ShouldStop())
                        {
                            logger?.WriteLog("Job stopped. Exiting connectivity wait.");
                            return;
                        }
                    }

                    if (IsInternetAvailable(logger))
                    {
                        if (wasOffline)
                            logger?.WriteLog("Internet restored. Resuming migration.");
                        return;
                    }

                    if (!wasOffline)
                    {
                        wasOffline = true;
                        logger?.WriteLog("Internet connection lost. Pausing migration...");
                    }

                    Thread.Sleep(5000);
                }
                catch (Exception ex)
                {
                    logger?.WriteLog("[Exception] in ConnectivityGuard: " + ex.Message);
                }
            }
        }

        private static bool IsInternetAvailable(LogGenerator logger)
        {
            // Cheap local check first: with no usable interface the HTTP probe is skipped
            // entirely.
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                logger?.WriteLog("NetworkInterface not available.");
                return false;
            }

            try
            {
                var response = _httpClient.GetAsync(ServiceUrls.Probe).GetAwaiter().GetResult();
                // Only 204 counts as online; a 200 or any other status returns false and the
                // caller keeps waiting.
                return response.StatusCode == HttpStatusCode.NoContent;
            }
            catch (Exception ex)
            {
                logger?.WriteLog("[Exception] in IsInternetAvailable: " + ex.Message);
                return false;
            }
        }
    }
}
