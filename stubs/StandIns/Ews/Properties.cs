// Stand-in for the EWS managed API: the complex property values of an item (body, MIME content, string lists,
// attendees).
using System.Collections.Generic;

namespace Microsoft.Exchange.WebServices.Data
{
    public class MessageBody
    {
        public MessageBody() { }
        public MessageBody(string text) : this(BodyType.HTML, text) { }
        public MessageBody(BodyType bodyType, string text) { BodyType = bodyType; Text = text; }
        public BodyType BodyType { get; set; }
        public string Text { get; set; }
        public override string ToString() => Text;
    }

    /// <summary>The item as MIME (for a mail, its EML bytes).</summary>
    public class MimeContent
    {
        public MimeContent(string characterSet, byte[] content) { CharacterSet = characterSet; Content = content; }
        public string CharacterSet { get; set; }
        public byte[] Content { get; set; }
    }

    public class StringList : List<string>
    {
        public StringList() { }
        public StringList(IEnumerable<string> strings) : base(strings) { }
    }

    public class Attendee
    {
        public Attendee() { }
        public Attendee(string smtpAddress) { Address = smtpAddress; }
        public string Name { get; set; }
        public string Address { get; set; }
    }

    public class AttendeeCollection : List<Attendee> { }
}
