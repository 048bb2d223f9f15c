// Stand-in for the EWS managed API: a mail folder (created with Save, listed by FindFolders).
using Newtonsoft.Json.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public class Folder
    {
        readonly ExchangeService service;

        public Folder(ExchangeService service) { this.service = service; }

        internal Folder(ExchangeService service, JObject found) : this(service)
        {
            Id = new FolderId((string)found["Id"]);
            DisplayName = (string)found["DisplayName"];
            FolderClass = (string)found["FolderClass"];
        }

        public FolderId Id { get; private set; }
        public string DisplayName { get; set; }
        public string FolderClass { get; set; }

        /// <summary>Creates the folder under parentFolderId (CreateFolder); a name that exists there fails with ErrorFolderExists.</summary>
        public void Save(FolderId parentFolderId)
        {
            var r = service.Call("CreateFolder", parentFolderId.Mailbox, new JObject
            {
                ["ParentFolderId"] = parentFolderId.ToJson(), ["DisplayName"] = DisplayName, ["FolderClass"] = FolderClass
            });
            Id = new FolderId((string)r["Id"]);
        }
    }
}
