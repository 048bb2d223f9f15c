// Stand-in for the EWS managed API: the complex property values of an item (body, string lists, attendees).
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
