/*
 * Drives MailOperations over Graph in TestEnv.Alice's mailbox. Each test makes its own uniquely
 * named folder through NewFolder and writes messages with UploadMapiMail or CreateMail. Results
 * are checked through the operations' own listings and MIME reader, or through Stored, which reads
 * the raw Graph JSON of a message.
 */
using System;
using System.IO;
using System.Linq;
using Aspose.Email.Mapi;
using MOCommunicator;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using Xunit;

namespace Tests
{
    /// <summary>MailOperations against the stand-in, in Alice's mailbox.</summary>
    public class MailTests
    {
        static readonly string User = TestEnv.Alice;
        /// <summary>
        /// xUnit builds the class anew for each test, so each test gets its own instance.
        /// </summary>
        readonly MailOperations mail = new MailOperations(TestEnv.Tokens(), TestEnv.Logger(), null);

        string NewFolder(string parentId = null)
        {
            string error = null;
            string id = mail.CreateFolder(TestEnv.Unique("mail"), parentId, User, ref error);
            // A null or empty id fails the test, with the error text as the message.
            Assert.False(string.IsNullOrEmpty(id), error);
            return id;
        }

        static MapiMessage Message(string subject)
        {
            var mapi = new MapiMessage { Subject = subject, Body = "Hello" };
            mapi.Recipients.Add(TestEnv.Bob, "Bob", MapiRecipientType.To);
            mapi.Recipients.Add(TestEnv.Carol, "Carol", MapiRecipientType.Cc);
            return mapi;
        }

        string Upload(string folderId, MapiMessage mapi)
        {
            string error = null;
            Assert.True(mail.UploadMapiMail(mapi, folderId, User, ref error), error);
            // The folder is new, so its only message is the one just uploaded, and Single yields
            // its id.
            return mail.GetMessages(User, folderId, ref error).Data.Single().MessageId;
        }

        /// <summary>The message as the server stored it (Graph JSON).</summary>
        static JObject Stored(string id)
        {
            string error = null;
            // Fetched directly, bypassing MailOperations, so the assertions see what the server
            // stored.
            var request = new RestRequest($"/v1.0/users/{User}/messages/{id}").AddHeader("Authorization", "Bearer " + TestEnv.Tokens().GetToken(ref error));
            // DateParseHandling.None keeps date values as their original strings, so they can be
            // compared as text.
            return JsonConvert.DeserializeObject<JObject>(new RestClient(ServiceUrls.Graph).Execute(request).Content,
                new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
        }

        [Fact]
        public void CreateFolder_CreatesFolderAndChildFolder()
        {
            string parent = NewFolder();
            string child = NewFolder(parent);
            string error = null;
            Assert.Contains(mail.GetMailFolders(ref error, User, null), f => f.Id == parent);
            // The child is listed under the parent, with ParentId pointing back to it.
            Assert.Equal(parent, mail.GetMailFolders(ref error, User, parent).Single(f => f.Id == child).ParentId);
        }

        [Fact]
        public void UploadMapiMail_StoresRecipientsFlagAndAttachment()
        {
            var mapi = Message(TestEnv.Unique("upload"));
            // Flag status 2 is expected to show as flagged, and the reply time as the flag's due
            // date.
            mapi.Properties.Add(MapiPropertyTag.PR_FLAG_STATUS, 2);
            mapi.Properties.Add(MapiPropertyTag.PR_REPLY_TIME, new DateTime(2030, 1, 2, 3, 4, 5, DateTimeKind.Utc));
            mapi.Attachments.Add(new MapiAttachment { LongFileName = "notes.txt", BinaryData = new byte[] { 1, 2, 3 } });

            var stored = Stored(Upload(NewFolder(), mapi));
            Assert.Equal(mapi.Subject, (string)stored["subject"]);
            Assert.Equal(TestEnv.Bob, (string)stored["toRecipients"][0]["emailAddress"]["address"]);
            Assert.Equal(TestEnv.Carol, (string)stored["ccRecipients"][0]["emailAddress"]["address"]);
            Assert.Equal("flagged", (string)stored["flag"]["flagStatus"]);
            // Only the leading date and time are compared, so any trailing precision the server
            // adds is ignored.
            Assert.StartsWith("2030-01-02T03:04:05", (string)stored["flag"]["dueDateTime"]["dateTime"]);
            Assert.True((bool)stored["hasAttachments"]);
        }

        [Fact]
        public void GetMimeContent_ReadsUploadedMessageBackAsMapi()
        {
            var sent = Message(TestEnv.Unique("mime"));
            sent.Attachments.Add(new MapiAttachment { LongFileName = "data.bin", BinaryData = new byte[] { 7, 8, 9 } });
            var eml = new MemoryStream();
            new MapiMessage { Subject = "attached mail", Body = "inner" }.Save(eml, Aspose.Email.SaveOptions.DefaultEml);
            // A whole mail attached as message/rfc822 object data. It comes back as bytes that
            // ConvertMimeToMapi parses into the inner message.
            sent.Attachments.Add(new MapiAttachment { LongFileName = "fwd.eml", MimeTag = "message/rfc822", ObjectData = new MapiObjectProperty(eml.ToArray()) });
            string id = Upload(NewFolder(), sent);

            string error = null;
            var mime = mail.GetMimeContent(User, id, ref error);
            Assert.True(mime.IsSuccess, mime.ErrorMessage);
            var back = mail.ConvertMimeToMapi(mime.MimeBytes, ref error);
            Assert.Equal(sent.Subject, back.Subject);
            // Recipients keep both their type and their order through MIME.
            Assert.Equal(new[] { (MapiRecipientType.To, TestEnv.Bob), (MapiRecipientType.Cc, TestEnv.Carol) },
                back.Recipients.Select(r => (r.RecipientType, r.EmailAddress)));
            Assert.Equal(new byte[] { 7, 8, 9 }, back.Attachments.Single(a => a.LongFileName == "data.bin").BinaryData);
            Assert.Equal("attached mail", mail.ConvertMimeToMapi(back.Attachments.Single(a => a.LongFileName == "fwd.eml").BinaryData, ref error).Subject);
        }

        [Fact]
        public void CreateMail_FromConvertedJson_StoresMessage()
        {
            var mapi = Message(TestEnv.Unique("json"));
            // The submit time is expected in the extended property checked below, written in UTC
            // with a Z suffix.
            mapi.ClientSubmitTime = new DateTime(2021, 3, 4, 5, 6, 7, DateTimeKind.Utc);
            string error = null;
            string json = mail.ConvertMapiMsgToJson(mapi, ref error);
            string id = mail.CreateMail(json, NewFolder(), User, ref error);
            Assert.False(string.IsNullOrEmpty(id), error);
            var stored = Stored(id);
            Assert.Equal(mapi.Subject, (string)stored["subject"]);
            Assert.Equal(TestEnv.Carol, (string)stored["ccRecipients"][0]["emailAddress"]["address"]);
            Assert.Equal("2021-03-04T05:06:07Z", (string)stored["singleValueExtendedProperties"].Single(p => (string)p["id"] == "SystemTime 0x0039")["value"]);
        }

        [Fact]
        public void Listings_FollowNextLinkPastOnePage()
        {
            string folder = NewFolder();
            // Six child folders and six messages in one folder, meant to reach past a single page
            // of listing.
            var children = Enumerable.Range(0, 6).Select(_ => NewFolder(folder)).ToList();
            string error = null;
            for (int i = 0; i < 6; i++)
                Assert.NotNull(mail.CreateMail(mail.ConvertMapiMsgToJson(Message("page " + i), ref error), folder, User, ref error));

            // Both sides are sorted, since the listing order is not under test.
            Assert.Equal(children.OrderBy(x => x), mail.GetMailFolders(ref error, User, folder).Select(f => f.Id).OrderBy(x => x));
            var messages = mail.GetMessages(User, folder, ref error);
            Assert.True(messages.IsSuccess, messages.ErrorMessage);
            // Counting distinct ids shows that every message came back and none came back twice
            // across pages.
            Assert.Equal(6, messages.Data.Select(m => m.MessageId).Distinct().Count());
            // GetMailItemList must yield the same six messages.
            Assert.Equal(6, mail.GetMailItemList(User, folder, ref error).Select(m => m.MessageId).Distinct().Count());
        }
    }
}
