using Aspose.Email.Storage.Pst;
using CommonAPI;

namespace OFCommunicator
{
    /// <summary>The calendar folders of an OST and their items (the storage reads both formats alike).</summary>
    public class OstCalendarReader : PstCalendarReader
    {
        public OstCalendarReader(PersonalStorage storage, LogGenerator logger) : base(storage, logger) { }
    }
}
