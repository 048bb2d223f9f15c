// Stand-in for the EWS managed API: an item. Properties live in a bag named as the real API names them; Save sends
// the bag as the item JSON (CreateItem), with the attachments (an attached item as its own bag), Bind/FindItems fill
// an item from the server's JSON (GetAttachment an attached one), after which a property the server did not return
// throws ServiceObjectPropertyException, as an unloaded property does in the real API.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public class Item
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        JObject loaded; // the server's copy, for an item that came from Bind or FindItems
        AttachmentCollection attachments;

        internal Item(ExchangeService service) { Service = service; }

        internal ExchangeService Service { get; }
        internal virtual string ItemClass => "IPM.Item";

        public ItemId Id { get; private set; }
        public string Subject { get => Get<string>(); set => Set(value); }
        public MessageBody Body { get => Get<MessageBody>(); set => Set(value); }
        public Importance Importance { get => Get<Importance>(); set => Set(value); }
        public Sensitivity Sensitivity { get => Get<Sensitivity>(); set => Set(value); }
        public StringList Categories { get => GetList<StringList>(); set => Set(value); }
        public bool IsReminderSet { get => Get<bool>(); set => Set(value); }
        public int ReminderMinutesBeforeStart { get => Get<int>(); set => Set(value); }
        public DateTime ReminderDueBy { get => Get<DateTime>(); set => Set(value); }
        public MimeContent MimeContent { get => Get<MimeContent>(); set => Set(value); }

        public AttachmentCollection Attachments =>
            attachments ?? (loaded == null ? attachments = new AttachmentCollection(this) : throw new ServiceObjectPropertyException("Attachments"));

        /// <summary>Creates the item in the folder (CreateItem), then takes the new Id and the attachments' ids.</summary>
        public void Save(FolderId parentFolderId)
        {
            var item = ToJson();
            var all = attachments?.ToList() ?? new List<Attachment>();
            item["Attachments"] = new JArray(all.Select(a =>
            {
                var j = new JObject { ["Name"] = a.Name, ["ContentType"] = a.ContentType, ["IsInline"] = a.IsInline, ["ContentId"] = a.ContentId };
                if (a is ItemAttachment ia) j["Item"] = ia.Item.ToJson();
                else j["Content"] = Convert.ToBase64String(((FileAttachment)a).Content ?? new byte[0]);
                return j;
            }));
            var r = Service.Call("CreateItem", parentFolderId.Mailbox, new JObject { ["ParentFolderId"] = parentFolderId.ToJson(), ["Item"] = item });
            Id = new ItemId((string)r["Id"]);
            var ids = (r["AttachmentIds"] as JArray)?.Select(t => (string)t).ToList() ?? new List<string>();
            for (int i = 0; i < all.Count && i < ids.Count; i++) all[i].Id = ids[i];
        }

        /// <summary>ItemClass and the set properties.</summary>
        JObject ToJson()
        {
            var item = new JObject { ["ItemClass"] = ItemClass };
            foreach (var kv in values.Where(kv => kv.Value != null)) item[kv.Key] = JToken.FromObject(kv.Value, Json.Serializer);
            return item;
        }

        protected T Get<T>([CallerMemberName] string name = null)
        {
            if (values.TryGetValue(name, out var v)) return (T)v;
            if (loaded == null) return default;
            var token = loaded[name] ?? throw new ServiceObjectPropertyException(name);
            var value = token.ToObject<T>(Json.Serializer);
            values[name] = value; // later changes to a loaded collection stay on this item
            return value;
        }

        /// <summary>A collection property: empty (and kept) on a new item.</summary>
        protected T GetList<T>([CallerMemberName] string name = null) where T : class, new()
        {
            if (loaded == null && !values.ContainsKey(name)) values[name] = new T();
            return Get<T>(name);
        }

        protected void Set(object value, [CallerMemberName] string name = null) => values[name] = value;

        /// <summary>GetItem; fills the item from the stored JSON.</summary>
        protected static T Bind<T>(T item, ItemId id) where T : Item
        {
            var r = item.Service.Call("GetItem", null, new JObject { ["ItemId"] = id.UniqueId });
            item.Fill((JObject)r["Item"]);
            return item;
        }

        internal static Item FromServer(ExchangeService service, JObject found)
        {
            var cls = (string)found["ItemClass"] ?? "";
            var item = cls.StartsWith("IPM.Appointment", StringComparison.OrdinalIgnoreCase) ? new Appointment(service)
                : cls.StartsWith("IPM.Task", StringComparison.OrdinalIgnoreCase) ? new Task(service)
                : cls.StartsWith("IPM.Note", StringComparison.OrdinalIgnoreCase) ? new EmailMessage(service)
                : new Item(service);
            item.Fill(found);
            return item;
        }

        void Fill(JObject data)
        {
            loaded = data;
            values.Clear();
            Id = new ItemId((string)data["Id"]);
            if (!(data["Attachments"] is JArray list)) return;
            attachments = new AttachmentCollection(this);
            foreach (var a in list.OfType<JObject>())
            {
                var att = (string)a["Kind"] == "Item" ? new ItemAttachment(this) : (Attachment)new FileAttachment(this);
                att.Id = (string)a["Id"]; att.Name = (string)a["Name"]; att.ContentType = (string)a["ContentType"];
                att.IsInline = (bool?)a["IsInline"] ?? false; att.ContentId = (string)a["ContentId"];
                attachments.Add(att);
            }
        }
    }
}
