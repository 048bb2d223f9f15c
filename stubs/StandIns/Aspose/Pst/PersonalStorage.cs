// Stand-in for Aspose.Email.Storage.Pst: PersonalStorage over a stand-in file, its folders and messages.
// The real PST/OST format is out of reach; the stand-in file is:
//   10 header bytes: "!BDN", any 4 bytes, "SM" (PST) or "SO" (OST); a newline; then UTF-8 JSON.
//   The JSON is the root folder: { "DisplayName": "", "ContainerClass": "", "Folders": [ folder... ], "Messages": [ message... ] }
//   A message is { "MessageClass": "IPM.Note" | "IPM.Contact" | "IPM.Appointment" | "IPM.Task", ... } with the members of
//   MapiMessage / MapiContact / MapiCalendar / MapiTask under their C# names (enums by name, byte[] as base64,
//   dates ISO 8601, "Properties": { "0x00170003": 2 } as MapiPropertyCollection reads it). No MessageClass means IPM.Note.
// Entry ids are assigned in file order when the file is opened, so they are stable for the same file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Aspose.Email.Mapi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Aspose.Email.Storage.Pst
{
    public enum MapiSensitivity { None = 0, Personal = 1, Private = 2, CompanyConfidential = 3 }

    public class MessageInfo
    {
        public string EntryIdString { get; internal set; }
        public string Subject { get; internal set; }
        public string MessageClass { get; internal set; }
    }

    public class FolderInfo
    {
        internal readonly List<FolderInfo> SubFolders = new List<FolderInfo>();
        internal readonly List<MessageInfo> Contents = new List<MessageInfo>();
        public string EntryIdString { get; internal set; }
        public string DisplayName { get; internal set; }
        public string ContainerClass { get; internal set; }
        public bool HasSubFolders => SubFolders.Count > 0;
        public int ContentCount => Contents.Count;
        public List<FolderInfo> GetSubFolders() => new List<FolderInfo>(SubFolders);
        public List<MessageInfo> GetContents() => new List<MessageInfo>(Contents);
    }

    public class PersonalStorage : IDisposable
    {
        private readonly Dictionary<string, JObject> _messages = new Dictionary<string, JObject>();
        private int _lastId;

        private PersonalStorage(JObject root) { RootFolder = ReadFolder(root); }

        public FolderInfo RootFolder { get; }

        /// <summary>Opens a stand-in PST/OST file; throws InvalidDataException when the header is not there.</summary>
        public static PersonalStorage FromFile(string path, bool writable)
        {
            var bytes = File.ReadAllBytes(path);
            string sig = bytes.Length >= 10 ? Encoding.ASCII.GetString(bytes, 8, 2) : null;
            if (bytes.Length < 10 || Encoding.ASCII.GetString(bytes, 0, 4) != "!BDN" || (sig != "SM" && sig != "SO"))
                throw new InvalidDataException("Not a PST or OST file: " + path);
            using (var reader = new JsonTextReader(new StringReader(Encoding.UTF8.GetString(bytes, 10, bytes.Length - 10))) { DateParseHandling = DateParseHandling.None })
                return new PersonalStorage(JObject.Load(reader));
        }

        public MapiMessage ExtractMessage(MessageInfo info)
        {
            var json = _messages[info.EntryIdString];
            var msg = json.ToObject<MapiMessage>(MapiJson.Serializer);
            msg.Source = json;
            return msg;
        }

        public void Dispose() { }

        private string NextId() => (++_lastId).ToString("X8");

        private FolderInfo ReadFolder(JObject json)
        {
            var folder = new FolderInfo
            {
                EntryIdString = NextId(),
                DisplayName = (string)json["DisplayName"] ?? string.Empty,
                ContainerClass = (string)json["ContainerClass"] ?? string.Empty
            };
            foreach (var m in (json["Messages"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
            {
                var info = new MessageInfo { EntryIdString = NextId(), Subject = (string)m["Subject"], MessageClass = (string)m["MessageClass"] ?? "IPM.Note" };
                _messages[info.EntryIdString] = m;
                folder.Contents.Add(info);
            }
            foreach (var f in (json["Folders"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
                folder.SubFolders.Add(ReadFolder(f));
            return folder;
        }
    }
}
