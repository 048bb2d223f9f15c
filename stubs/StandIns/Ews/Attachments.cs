// Stand-in for the EWS managed API: an item's attachments; the content of a loaded item's attachment is fetched
// by Load (GetAttachment).
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public abstract class Attachment
    {
        readonly Item owner;

        internal Attachment(Item owner) { this.owner = owner; }

        public string Id { get; internal set; }
        public string Name { get; set; }
        public string ContentType { get; set; }

        /// <summary>Fetches the attachment from the server; one that was never saved has nothing to fetch.</summary>
        public void Load()
        {
            if (string.IsNullOrEmpty(Id)) return;
            var r = owner.Service.Call("GetAttachment", null, new JObject { ["AttachmentId"] = Id });
            Name = (string)r["Name"];
            ContentType = (string)r["ContentType"];
            Loaded(r);
        }

        internal virtual void Loaded(JObject answer) { }
    }

    public class FileAttachment : Attachment
    {
        internal FileAttachment(Item owner) : base(owner) { }
        public byte[] Content { get; internal set; }
        internal override void Loaded(JObject answer) => Content = Convert.FromBase64String((string)answer["Content"] ?? "");
    }

    /// <summary>An attached item; this server stores only file attachments, so none is ever made.</summary>
    public class ItemAttachment : Attachment
    {
        internal ItemAttachment(Item owner) : base(owner) { }
    }

    public class AttachmentCollection : IEnumerable<Attachment>
    {
        readonly List<Attachment> list = new List<Attachment>();
        readonly Item owner;

        internal AttachmentCollection(Item owner) { this.owner = owner; }

        public int Count => list.Count;

        public FileAttachment AddFileAttachment(string name, byte[] content)
        {
            var a = new FileAttachment(owner) { Name = name, ContentType = "application/octet-stream", Content = content };
            list.Add(a);
            return a;
        }

        internal void Add(Attachment a) => list.Add(a);
        public IEnumerator<Attachment> GetEnumerator() => list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
