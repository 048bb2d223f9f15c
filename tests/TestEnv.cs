/*
 * Reads the test tenant's settings from environment variables and fails with the variable's name
 * if one is missing; it also builds loggers, token handlers and unique ids for tests.
 */
using System;
using CommonAPI;
using MOCommunicator;

namespace Tests
{
    /// <summary>The Microsoft 365 stand-in that tests/run.sh starts, and the test tenant it serves.</summary>
    internal static class TestEnv
    {
        public static string Tenant => Env("O365_TEST_TENANT");
        public static string ClientId => Env("O365_TEST_CLIENT_ID");
        public static string Secret => Env("O365_TEST_SECRET");
        /// <summary>
        /// Comma-separated; Alice, Bob and Carol take indexes 0 to 2, so at least three users must
        /// be listed.
        /// </summary>
        public static string[] Users => Env("O365_TEST_USERS").Split(',');
        public static string Alice => Users[0];
        public static string Bob => Users[1];
        public static string Carol => Users[2];

        public static LogGenerator Logger() => new LogGenerator("tests", "tests");
        public static TokkenHandler Tokens() => new TokkenHandler(Tenant, ClientId, Secret, Logger());
        /// <summary>
        /// Example: Unique("job") gives something like "job-3f2a9c1b", the first 8 hex digits of a
        /// dashless GUID.
        /// </summary>
        public static string Unique(string prefix) => prefix + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);

        private static string Env(string name) =>
            Environment.GetEnvironmentVariable(name) ?? throw new InvalidOperationException(name + " is not set: run bash tests/run.sh");
    }
}
