/*
 * Reads the calendar folders of a storage file; each stored message is turned into a calendar
 * item, and any message that is not one converts to null and is left out.
 */
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using CommonAPI;

namespace OFCommunicator
{
    /// <summary>The calendar folders of a PST and their items.</summary>
    public class PstCalendarReader : StorageReader<MapiCalendar>, ICalendarSource
    {
        public PstCalendarReader(PersonalStorage storage, LogGenerator logger) : base(storage, logger, FolderTree.IsCalendar) { }

        protected override MapiCalendar Convert(MapiMessage message) => message.ToMapiMessageItem() as MapiCalendar;
    }
}
