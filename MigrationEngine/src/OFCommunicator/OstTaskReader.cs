using Aspose.Email.Storage.Pst;
using CommonAPI;

namespace OFCommunicator
{
    /// <summary>The task folders of an OST and their items (the storage reads both formats alike).</summary>
    public class OstTaskReader : PstTaskReader
    {
        public OstTaskReader(PersonalStorage storage, LogGenerator logger) : base(storage, logger) { }
    }
}
