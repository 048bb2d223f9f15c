/*
 * Carries one calendar item's id and subject from a folder listing.
 */
namespace MOCommunicator
{
    public class CalendarEvent
    {
        public string Id { get; set; }
        public string Subject { get; set; }
    }
}
