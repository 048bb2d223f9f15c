using Aspose.Email.Storage.Pst;
using CommonAPI;

namespace OFCommunicator
{
    /// <summary>The mail folders of an OST and their items (the storage reads both formats alike).</summary>
    public class OstMailReader : PstMailReader
    {
        public OstMailReader(PersonalStorage storage, LogGenerator logger) : base(storage, logger) { }
    }
}
