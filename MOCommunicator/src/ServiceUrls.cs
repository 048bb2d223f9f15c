using System;

namespace MOCommunicator
{
    /// <summary>
    /// Where Microsoft 365 is: each address is read from its environment variable, else the real
    /// service address is used.
    /// </summary>
    public static class ServiceUrls
    {
        public static string Graph => Read("O365_GRAPH_URL", "https://graph.microsoft.com");
        public static string Login => Read("O365_LOGIN_URL", "https://login.microsoftonline.com");
        public static string Ews => Read("O365_EWS_URL", "https://outlook.office365.com/EWS/Exchange.asmx");
        public static string Probe => Read("O365_PROBE_URL", "https://clients3.google.com/generate_204");

        private static string Read(string name, string fallback)
        {
            var value = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrWhiteSpace(value) ? fallback : value.TrimEnd('/');
        }
    }
}
