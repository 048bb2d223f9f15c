/*
 * Counts calls per URL and every ten seconds appends the counts, under a timestamp, to
 * ApiRequestReport.log in the app's base directory, then empties the map.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;

namespace MOCommunicator.DEBUG
{
   
    public static class ApiRequestTracker
    {
        private static readonly ConcurrentDictionary<string, int> _requests = new ConcurrentDictionary<string, int>();
        private static readonly Timer _timer;
        private static readonly string ReportFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ApiRequestReport.log");

        static ApiRequestTracker()
        {

            // The first report comes ten seconds after the class is first used, such as by the
            // first Record call.
            _timer = new Timer(PrintReport, null, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));
        }

     
        public static void Record(string url)
        {
            // A new URL starts at 1, and each repeat adds one.
            _requests.AddOrUpdate(url, 1, (_, count) => count + 1);
        }

        private static void PrintReport(object state)
        {
            Console.WriteLine($"Timer Fired");
            try
            {
                using (var writer = new StreamWriter(ReportFile, true))
                {
                    writer.WriteLine($"Time: {DateTime.Now}");
                    foreach (var item in _requests)
                    {
                        writer.WriteLine($"{item.Value} {item.Key}");
                    }
                }
                _requests.Clear();
            }
            catch (Exception ex)
            {
                // If writing fails, the map is not cleared, so its counts carry into the next
                // report.
                Console.WriteLine(ex);
            }
        }
    }
}
