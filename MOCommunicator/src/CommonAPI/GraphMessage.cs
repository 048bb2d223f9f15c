using LocalOprations;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace CommonAPI
{
    /// <summary>
    /// A Graph message as created by POST .../messages; member names are the Graph JSON names.
    /// The attachment type lives in LocalOprations (see Attachment.cs).
    /// </summary>
    public class GraphMessage
    {
        public string id { get; set; }
        public string subject { get; set; }
        public ItemBody body { get; set; }
        public Recipient from { get; set; }
        public Recipient sender { get; set; }
        public List<Recipient> toRecipients { get; set; }
        public List<Recipient> ccRecipients { get; set; }
        public List<Recipient> bccRecipients { get; set; }
        public DateTime? sentDateTime { get; set; }
        public DateTime? receivedDateTime { get; set; }
        public Flag flag { get; set; }
        public List<Attachment> attachments { get; set; }
        public List<SingleValueExtendedProperty> singleValueExtendedProperties { get; set; }

        /// <summary>Conversion error of this message; never sent to Graph.</summary>
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public string ErrorForThisMessage { get; set; }
    }

    public class Recipient
    {
        public EmailAddress emailAddress { get; set; }
    }

    public class EmailAddress
    {
        public string name { get; set; }
        public string address { get; set; }
    }

    public class ItemBody
    {
        /// <summary>"Text" or "HTML".</summary>
        public string contentType { get; set; }
        public string content { get; set; }
    }

    public class Flag
    {
        /// <summary>"notFlagged", "flagged" or "complete".</summary>
        public string flagStatus { get; set; }
        public DateTimeTimeZone dueDateTime { get; set; }
    }

    public class DateTimeTimeZone
    {
        [JsonProperty("@odata.type")]
        public string ODataType { get; set; }
        public string dateTime { get; set; }
        public string timeZone { get; set; }
    }

    public class SingleValueExtendedProperty
    {
        public string id { get; set; }
        public string value { get; set; }
    }
}
