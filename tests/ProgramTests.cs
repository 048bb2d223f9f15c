/*
 * Runs Program.Main against job files written to the temp folder and checks what it records in the
 * session XML, the execution-state file, the job metadata and the session mapping file. RunMain
 * writes the job JSON, calls Main with the job id, then reads back the single Session element that
 * Main produced for that id. One theory covers jobs that stop before any migration, and one fact
 * follows a valid job until the licence check refuses it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using CommonAPI;
using CommonAPI.PstToO365;
using LocalOprations.PstToO365;
using MigrationEngine;
using Newtonsoft.Json;
using Xunit;

namespace Tests
{
    /// <summary>Program.Main up to the licence check; Main keeps static state, so every Main test stays in this class (run serially).</summary>
    public class ProgramTests
    {
        /// <summary>
        /// Encrypts with Windows DPAPI under the current user, so Main can only decrypt these
        /// values when it runs as the same user; the result is base64 text.
        /// </summary>
        static string Protect(string value) =>
            Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));

        /// <summary>
        /// Built once for the class, with each field encrypted separately; it is JSON object text
        /// that RunMain splices into job files unquoted.
        /// </summary>
        static readonly string Credentials = JsonConvert.SerializeObject(new
        {
            TenantId = Protect(TestEnv.Tenant), ClientId = Protect(TestEnv.ClientId), ClientSecret = Protect(TestEnv.Secret)
        });

        /// <summary>Runs Main for a new job id (with --file when json is not null; CRED stands for valid credentials); the job's one session.</summary>
        static XElement RunMain(string jobId, string json)
        {
            var args = new List<string> { "--jobId", jobId };
            if (json != null)
            {
                string file = Path.Combine(Path.GetTempPath(), jobId + ".json");
                // CRED must appear unquoted in the JSON so that the replacement yields a nested
                // object rather than a string.
                File.WriteAllText(file, json.Replace("CRED", Credentials));
                args.AddRange(new[] { "--file", file });
            }
            Program.Main(args.ToArray());
            // Single throws if the session file holds zero or several sessions, which is why each
            // run uses a fresh job id.
            return XDocument.Load(PathHelper.GetSessionXmlPath(jobId)).Root.Elements("Session").Single();
        }

        /// <summary>A job that can't be loaded fails with the reason as remark; one without mappings ends with the reason as status.</summary>
        [Theory]
        [InlineData(null, "Failed", "Invalid or missing job file")]
        [InlineData(" \n", "Failed", "Job file is empty")]
        [InlineData("{\"Id\":", "Failed", "Failed to parse job file: ")]
        [InlineData("null", "Failed", "Deserialized job is null")]
        [InlineData("{\"Id\":\"j\"}", "Failed", "Job is missing destination credentials")]
        [InlineData("{\"DestinationCredential\":{\"TenantId\":\"bm90IHNlYWxlZA==\",\"ClientId\":\"eA==\",\"ClientSecret\":\"eA==\"}}", "Failed", "Failed to decrypt credentials: ")]
        [InlineData("{\"DestinationCredential\":CRED,\"UserMappingList\":[]}", "No user mappings found", null)]
        public void Main_UnusableJob_EndsSessionWithReason(string json, string status, string remark)
        {
            // A fresh id per case keeps earlier sessions out of this job's file.
            var session = RunMain(TestEnv.Unique("bad"), json);
            Assert.Equal(status, (string)session.Attribute("Status"));
            // StartsWith is used because the parse and decrypt failures append exception text
            // after the colon.
            if (remark != null) Assert.StartsWith(remark, (string)session.Attribute("Remark"));
            // End must be set even when the job fails, showing that the session was closed.
            Assert.NotNull(session.Attribute("End"));
        }

        [Fact]
        public void Main_ValidJob_LicenceRefusalFailsIt_AfterStateIsWritten()
        {
            string jobId = TestEnv.Unique("job"), source = Path.Combine(Path.GetTempPath(), jobId + ".pst");
            var started = DateTime.UtcNow;
            // Registers the job as Queued beforehand, so the later check proves that Main rewrote
            // this entry.
            new JobStatusMetaWriter().Update(m => m.LiveJobs.Add(new LiveJob { Id = jobId, Status = "Queued" }));
            // The anonymous object serializes CRED as a quoted string; stripping the quotes lets
            // RunMain's replacement insert the credentials object.
            string json = JsonConvert.SerializeObject(new
            {
                Id = jobId, DestinationCredential = "CRED", ItemTypes = new[] { "Mail" },
                UserMappingList = new[] { new { SourceUser = new { UserId = source }, DestinationUser = new { UserId = TestEnv.Carol } } }
            }).Replace("\"CRED\"", "CRED");

            var session = RunMain(jobId, json);

            Assert.Equal("Failed", (string)session.Attribute("Status"));
            Assert.Contains("Demo is Expired", (string)session.Attribute("Remark"));
            var state = new JsonWriter<JobExecutionStateModel>(PathHelper.GetExecutionStateFilePath(jobId)).Read();
            // Comparing against started proves that the state was written during this run and not
            // left over from an earlier one.
            Assert.Equal((JobExecutionStateEnum.Unknown, true), (state.Status, state.LastUpdated >= started));
            var live = new JsonWriter<MigrationState>(PathHelper.GetJobMetadataFilePath()).Read().LiveJobs.Single(j => j.Id == jobId);
            Assert.Equal(("Unknown", true), (live.Status, live.LastRun >= started));
            string sessionId = (string)session.Attribute("Id");
            var mapping = new JsonWriter<SessionFileMapping>(PathHelper.GetSessionMappingFilePath(jobId, sessionId)).Read();
            Assert.Equal(sessionId, mapping.SessionId);
            var entry = Assert.Single(mapping.Mappings);
            // The entry stays Pending because the licence check stops the job before any item is
            // migrated.
            Assert.Equal((source, TestEnv.Carol, StatusEnum.Pending), (entry.SourcePath, entry.DestinationUser, entry.status));
        }
    }
}
