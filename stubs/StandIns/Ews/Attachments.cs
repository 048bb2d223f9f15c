// Stand-in for the EWS managed API: an item's attachments, files and attached items (such as a mail); the content
// of a loaded item's attachment, a file's bytes or an attached item, is fetched by Load (GetAttachment).
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public abstract class Attachment
    {
        private protected readonly Item owner;

        internal Attachment(Item owner) { this.owner = owner; }

        public string Id { get; internal set; }
        public string Name { get; set; }
        public string ContentType { get; set; }
        public bool IsInline { get; set; }
        public string ContentId { get; set; }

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

    /// <summary>An attached item; Load fetches it with all the server stores of it, its MimeContent included.</summary>
    public class ItemAttachment : Attachment
    {
        internal ItemAttachment(Item owner, Item item = null) : base(owner) { Item = item; }
        public Item Item { get; private set; }

        /// <summary>The property set has no field on the wire: the whole stored item comes back.</summary>
        public void Load(params PropertyDefinitionBase[] additionalProperties) => base.Load();

        internal override void Loaded(JObject answer) => Item = Item.FromServer(owner.Service, (JObject)answer["Item"]);
    }

    public class ItemAttachment<TItem> : ItemAttachment where TItem : Item
    {
        internal ItemAttachment(Item owner, TItem item) : base(owner, item) { }
        public new TItem Item => (TItem)base.Item;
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

        /// <summary>Attaches a new, empty item of type TItem, to be filled through Item.</summary>
        public ItemAttachment<TItem> AddItemAttachment<TItem>() where TItem : Item
        {
            var a = new ItemAttachment<TItem>(owner, (TItem)Activator.CreateInstance(typeof(TItem), owner.Service));
            list.Add(a);
            return a;
        }

        internal void Add(Attachment a) => list.Add(a);
        public IEnumerator<Attachment> GetEnumerator() => list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
