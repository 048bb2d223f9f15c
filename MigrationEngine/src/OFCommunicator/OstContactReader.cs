using Aspose.Email.Storage.Pst;
using CommonAPI;

namespace OFCommunicator
{
    /// <summary>The contact folders of an OST and their contacts (the storage reads both formats alike).</summary>
    public class OstContactReader : PstContactReader
    {
        public OstContactReader(PersonalStorage storage, LogGenerator logger) : base(storage, logger) { }
    }
}
