/*
 * Checks the token handler, the user and domain lookups, the connectivity wait and the API request
 * tracker; each test stands on its own.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using MOCommunicator;
using MOCommunicator.DEBUG;
using Xunit;

namespace Tests
{
    /// <summary>Token, user and domain lookups, the connectivity wait and the request tracker.</summary>
    public class GraphTests
    {
        [Fact]
        public void GetToken_IssuesTokenAndCachesIt()
        {
            var tokens = TestEnv.Tokens();
            string error = null;
            string token = tokens.GetToken(ref error);
            Assert.False(string.IsNullOrEmpty(token));
            Assert.Null(error);
            // A second call on the same handler returns the identical token, so the token is
            // reused, not fetched again.
            Assert.Equal(token, tokens.GetToken(ref error));
        }

        [Fact]
        public void GetToken_WrongSecret_IsRefused()
        {
            string error = null;
            var token = new TokkenHandler(TestEnv.Tenant, TestEnv.ClientId, "wrong", TestEnv.Logger()).GetToken(ref error);
            Assert.Null(token);
            // The refused request's 401 status shows up in the error text.
            Assert.Contains("401", error);
        }

        [Fact]
        public void UserExists_KnownUser_IsTrue()
        {
            string error = null;
            Assert.True(new UserOperations(TestEnv.Logger()).UserExists(TestEnv.Alice, TestEnv.Tokens().GetToken(ref error), ref error));
            Assert.Null(error);
        }

        [Fact]
        public void UserExists_UnknownUser_IsFalseWithError()
        {
            string error = null;
            Assert.False(new UserOperations(TestEnv.Logger()).UserExists("nobody@contoso.test", TestEnv.Tokens().GetToken(ref error), ref error));
            // An unknown address yields false, with "not found" in the error.
            Assert.Contains("not found", error);
        }

        [Fact]
        public void GetDomainName_ReturnsDefaultDomain()
        {
            string error = null;
            // The default domain must equal the domain part of TestEnv.Alice's address.
            Assert.Equal(TestEnv.Alice.Split('@')[1], new OtherOpearations().GetDomainName(TestEnv.Tokens().GetToken(ref error), ref error));
        }

        [Fact]
        public void WaitUntilInternetAvailable_ProbeAnswers204_ReturnsAtOnce()
        {
            var watch = Stopwatch.StartNew();
            ConnectivityGuard.WaitUntilInternetAvailable(TestEnv.Logger());
            // When the probe answers, the wait should end well within three seconds.
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(3), watch.Elapsed.ToString());
        }

        [Fact]
        public void ApiRequestTracker_WritesCountsToReport()
        {
            // A unique URL, so its count in the shared report is exactly 1.
            string url = "http://tracked.test/" + TestEnv.Unique("u");
            ApiRequestTracker.Record(url);
            string report = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ApiRequestReport.log");
            // The report may be written after Record returns, so this polls up to 30 times at 500
            // ms (about 15 seconds) before the final check.
            for (int i = 0; i < 30 && !(File.Exists(report) && File.ReadAllText(report).Contains("1 " + url)); i++) Thread.Sleep(500);
            Assert.Contains("1 " + url, File.ReadAllText(report));
        }
    }
}
