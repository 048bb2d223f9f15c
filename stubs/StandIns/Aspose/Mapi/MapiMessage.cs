// Stand-in for Aspose.Email.Mapi messages: MapiMessage (built from a MIME MailMessage and saved as EML
// with MimeKit), its recipients and attachments, and IMapiMessageItem (the typed item of a message).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MimeKit;
using MimeKit.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Aspose.Email.Mapi
{
    /// <summary>An item of a message store: MapiMessage, MapiContact, MapiCalendar or MapiTask.</summary>
    public interface IMapiMessageItem
    {
        string Subject { get; }
        string Body { get; }
        string MessageClass { get; }
    }

    public enum BodyContentType { PlainText, Html, Rtf }

    public enum MapiRecipientType
    {
        MAPI_ORIG = 0, MAPI_TO = 1, MAPI_CC = 2, MAPI_BCC = 3,
        To = MAPI_TO, Cc = MAPI_CC, Bcc = MAPI_BCC
    }

    public class MapiRecipient
    {
        public string EmailAddress { get; set; }
        public string DisplayName { get; set; }
        public MapiRecipientType RecipientType { get; set; } = MapiRecipientType.To;
    }

    public class MapiRecipientCollection : List<MapiRecipient>
    {
        public void Add(string emailAddress, string displayName, MapiRecipientType type) =>
            Add(new MapiRecipient { EmailAddress = emailAddress, DisplayName = displayName, RecipientType = type });
    }

    public class MapiAttachment
    {
        /// <summary>A file's bytes; null for an attached message, whose data is in ObjectData.</summary>
        public byte[] BinaryData { get; set; }
        public string FileName { get; set; }
        public string LongFileName { get; set; }
        public string DisplayName { get; set; }
        public string MimeTag { get; set; }

        /// <summary>For an attached message (MimeTag message/rfc822): its EML bytes, else null.</summary>
        [JsonIgnore]
        public MapiObjectProperty ObjectData { get; set; }

        // In a stand-in store file an attached message is given as base64 BinaryData with MimeTag message/rfc822.
        [System.Runtime.Serialization.OnDeserialized]
        void Deserialized(System.Runtime.Serialization.StreamingContext context)
        {
            if (BinaryData == null || !string.Equals(MimeTag, "message/rfc822", StringComparison.OrdinalIgnoreCase)) return;
            ObjectData = new MapiObjectProperty(BinaryData);
            BinaryData = null;
        }
    }

    public class MapiAttachmentCollection : List<MapiAttachment> { }

    public class MapiMessage : IMapiMessageItem
    {
        public string MessageClass { get; set; } = "IPM.Note";
        public string Subject { get; set; }
        public string Body { get; set; }
        public string BodyHtml { get; set; }
        public BodyContentType BodyType { get; set; }
        public string SenderName { get; set; }
        public string SenderEmailAddress { get; set; }
        public DateTime ClientSubmitTime { get; set; }
        public DateTime DeliveryTime { get; set; }
        public MapiRecipientCollection Recipients { get; set; } = new MapiRecipientCollection();
        public MapiAttachmentCollection Attachments { get; set; } = new MapiAttachmentCollection();
        public string[] Categories { get; set; } = new string[0];
        public MapiPropertyCollection Properties { get; set; } = new MapiPropertyCollection();

        /// <summary>The JSON the message was read from (stand-in PST), kept for ToMapiMessageItem.</summary>
        internal JObject Source;

        public static MapiMessage FromMailMessage(MailMessage mail)
        {
            var mime = mail.Mime;
            var from = mime.From.Mailboxes.FirstOrDefault() ?? mime.Sender;
            var msg = new MapiMessage
            {
                Subject = mime.Subject,
                Body = mime.TextBody,
                BodyHtml = mime.HtmlBody,
                BodyType = mime.HtmlBody != null ? BodyContentType.Html : BodyContentType.PlainText,
                SenderName = from?.Name,
                SenderEmailAddress = from?.Address,
                ClientSubmitTime = mime.Date == DateTimeOffset.MinValue ? DateTime.MinValue : mime.Date.UtcDateTime,
                DeliveryTime = ReceivedDate(mime)
            };
            foreach (var m in mime.To.Mailboxes) msg.Recipients.Add(m.Address, m.Name, MapiRecipientType.To);
            foreach (var m in mime.Cc.Mailboxes) msg.Recipients.Add(m.Address, m.Name, MapiRecipientType.Cc);
            foreach (var m in mime.Bcc.Mailboxes) msg.Recipients.Add(m.Address, m.Name, MapiRecipientType.Bcc);
            foreach (var entity in mime.Attachments)
            {
                var att = new MapiAttachment { MimeTag = entity.ContentType.MimeType };
                using (var ms = new MemoryStream())
                {
                    if (entity is MessagePart mp)
                    {
                        mp.Message.WriteTo(ms);
                        att.MimeTag = "message/rfc822";
                        att.DisplayName = mp.Message.Subject;
                        att.LongFileName = att.FileName = entity.ContentDisposition?.FileName ?? (mp.Message.Subject ?? "message") + ".eml";
                        att.ObjectData = new MapiObjectProperty(ms.ToArray());
                    }
                    else if (entity is MimePart part)
                    {
                        part.Content?.DecodeTo(ms);
                        att.LongFileName = att.FileName = att.DisplayName = part.FileName;
                        att.BinaryData = ms.ToArray();
                    }
                }
                msg.Attachments.Add(att);
            }
            return msg;
        }

        // The delivery time is the date of the newest (first) Received header, if any.
        private static DateTime ReceivedDate(MimeMessage mime)
        {
            var received = mime.Headers[HeaderId.Received];
            int i = received?.LastIndexOf(';') ?? -1;
            return i >= 0 && DateUtils.TryParse(received.Substring(i + 1).Trim(), out DateTimeOffset d) ? d.UtcDateTime : DateTime.MinValue;
        }

        /// <summary>Writes the message as EML (the only format of this stand-in).</summary>
        public void Save(Stream stream, SaveOptions options)
        {
            // The options argument is never read, so EML is written even where Aspose would write
            // the format the options pick, such as MSG; Categories, Properties and MessageClass do
            // not reach the output either.
            var mime = new MimeMessage { Subject = Subject ?? string.Empty };
            if (!string.IsNullOrEmpty(SenderEmailAddress)) mime.From.Add(new MailboxAddress(SenderName, SenderEmailAddress));
            foreach (var r in Recipients.Where(r => !string.IsNullOrEmpty(r.EmailAddress)))
                (r.RecipientType == MapiRecipientType.Cc ? mime.Cc : r.RecipientType == MapiRecipientType.Bcc ? mime.Bcc : mime.To)
                    .Add(new MailboxAddress(r.DisplayName, r.EmailAddress));
            if (ClientSubmitTime != DateTime.MinValue) mime.Date = new DateTimeOffset(Utc(ClientSubmitTime));
            if (DeliveryTime != DateTime.MinValue)
                mime.Headers.Add(HeaderId.Received, "by localhost; " + DateUtils.FormatDate(new DateTimeOffset(Utc(DeliveryTime))));
            var builder = new BodyBuilder { TextBody = Body, HtmlBody = string.IsNullOrEmpty(BodyHtml) ? null : BodyHtml };
            foreach (var a in Attachments)
            {
                string name = a.LongFileName ?? a.FileName ?? a.DisplayName ?? "attachment";
                if (a.ObjectData != null)
                    using (var ms = new MemoryStream(a.ObjectData.Data))
                        builder.Attachments.Add(new MessagePart
                        {
                            Message = MimeMessage.Load(ms),
                            ContentDisposition = new ContentDisposition(ContentDisposition.Attachment) { FileName = name }
                        });
                else
                    builder.Attachments.Add(name, a.BinaryData ?? new byte[0],
                        ContentType.TryParse(a.MimeTag ?? string.Empty, out var type) ? type : new ContentType("application", "octet-stream"));
            }
            mime.Body = builder.ToMessageBody();
            mime.WriteTo(stream);
        }

        private static DateTime Utc(DateTime d) => d.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(d, DateTimeKind.Utc) : d.ToUniversalTime();

        /// <summary>The typed item by MessageClass: IPM.Contact, IPM.Appointment, IPM.Task, else this message.</summary>
        public IMapiMessageItem ToMapiMessageItem()
        {
            Func<Type, object> read = t => (Source ?? JObject.FromObject(this, MapiJson.Serializer)).ToObject(t, MapiJson.Serializer);
            if (IsClass("IPM.Contact")) return (MapiContact)read(typeof(MapiContact));
            if (IsClass("IPM.Appointment")) return (MapiCalendar)read(typeof(MapiCalendar));
            if (IsClass("IPM.Task")) return (MapiTask)read(typeof(MapiTask));
            // Sticky notes, journal entries and distribution lists also come back here as the
            // message itself, whereas Aspose turns them into MapiNote, MapiJournal and
            // MapiDistributionList items.
            return this;
        }

        private bool IsClass(string cls) => MessageClass != null &&
            (MessageClass.Equals(cls, StringComparison.OrdinalIgnoreCase) || MessageClass.StartsWith(cls + ".", StringComparison.OrdinalIgnoreCase));
    }
}
