using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using CommonAPI;

namespace OFCommunicator
{
    /// <summary>The mail folders of a PST and their items.</summary>
    public class PstMailReader : StorageReader<MapiMessage>, IMailSource
    {
        public PstMailReader(PersonalStorage storage, LogGenerator logger) : base(storage, logger, FolderTree.IsMail) { }

        protected override MapiMessage Convert(MapiMessage message) => message;
    }
}
