using Aspose.Email.Mapi;

namespace OFCommunicator
{
    /// <summary>Calendar folders (IPF.Appointment) and their appointments.</summary>
    public interface ICalendarSource : IFolderSource<MapiCalendar> { }
}
