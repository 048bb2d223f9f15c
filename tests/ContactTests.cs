/*
 * Runs ContactOprations in one test mailbox, each test in fresh folders named by TestEnv.Unique.
 * NewFolder and Upload wrap calls that report failure through a ref error string, and fail the
 * test with that text when no id comes back, so later asserts see only real ids. The tests check
 * that a new folder is listed, that HTML or RTF notes come back as plain text, that listings
 * return every folder and contact, and that a duplicate folder name fails at once with Conflict.
 */
using System.Diagnostics;
using System.Linq;
using CommonAPI;
using MOCommunicator;
using Xunit;

namespace Tests
{
    /// <summary>ContactOprations against the stand-in, in Bob's mailbox.</summary>
    public class ContactTests
    {
        static readonly string User = TestEnv.Bob;
        readonly ContactOprations contacts = new ContactOprations(TestEnv.Tokens(), TestEnv.Logger(), null);

        string NewFolder(string parentId = null)
        {
            string error = null;
            string id = contacts.CreateContactFolder(ref error, User, TestEnv.Unique("contacts"), parentId);
            Assert.False(string.IsNullOrEmpty(id), error);
            return id;
        }

        string Upload(string folderId, string name, string notes = null)
        {
            string error = null;
            string id = contacts.UploadContact(new Contact { displayName = name, givenName = name, personalNotes = notes }, User, folderId, ref error);
            Assert.False(string.IsNullOrEmpty(id), error);
            return id;
        }

        [Fact]
        public void CreateContactFolder_FolderIsListed()
        {
            string id = NewFolder();
            string error = null;
            Assert.Contains(contacts.GetContactFolders(ref error, User), f => f.id == id);
        }

        [Theory]
        [InlineData("<html><body><p>Call <b>Monday</b></p></body></html>", "Call Monday")]
        [InlineData("<html><meta charset=\"utf-8\"><link rel=\"x\"><p>Call Monday</p></html>", "Call Monday")]
        [InlineData("<html><p>Call &#55357;&#56832;</p></html>", "Call \U0001F600")]
        [InlineData("{\\rtf1{\\pict\\pngblip 89504e47}Call Monday\\par}", "Call Monday")]
        public void UploadContact_StoresHtmlNotesAsPlainText(string notes, string expected)
        {
            string folder = NewFolder();
            string id = Upload(folder, "Dana", notes);
            string error = null;
            // Single holds because the folder was created just above and got only this one
            // contact.
            var stored = contacts.GetContactItemsList(ref error, User, folder).Single();
            Assert.Equal(id, stored.Id);
            Assert.Equal("Dana", stored.displayName);
            Assert.Equal(expected, stored.personalNotes);
        }

        [Fact]
        public void Listings_FollowNextLinkPastOnePage()
        {
            string folder = NewFolder();
            var children = Enumerable.Range(0, 6).Select(_ => NewFolder(folder)).ToList();
            // Ids are sorted on both sides, so only the set matters and not the order the listings
            // return; a dropped or repeated entry across pages still fails.
            var ids = Enumerable.Range(0, 6).Select(i => Upload(folder, "Person " + i)).OrderBy(x => x).ToList();
            string error = null;
            Assert.Equal(children.OrderBy(x => x), contacts.GetContactFolders(ref error, User, folder).Select(f => f.id).OrderBy(x => x));
            Assert.Equal(ids, contacts.GetContactItemsList(ref error, User, folder).Select(c => c.Id).OrderBy(x => x));
            Assert.Equal(ids, contacts.GetContactItemsListInResponse(ref error, User, folder).Select(c => c.Id).OrderBy(x => x));
        }

        [Fact]
        public void CreateContactFolder_DuplicateName_IsConflictWithoutRetry()
        {
            string name = TestEnv.Unique("dup"), error = null;
            Assert.NotNull(contacts.CreateContactFolder(ref error, User, name));
            // The second call is timed: an answer within five seconds shows that the conflict is
            // returned without waiting to retry.
            var watch = Stopwatch.StartNew();
            Assert.Null(contacts.CreateContactFolder(ref error, User, name));
            Assert.Equal("Conflict", error);
            Assert.True(watch.Elapsed.TotalSeconds < 5, watch.Elapsed.ToString());
        }
    }
}
