using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using CommonAPI;

namespace OFCommunicator
{
    /// <summary>The task folders of a PST and their items.</summary>
    public class PstTaskReader : StorageReader<MapiTask>, ITaskSource
    {
        public PstTaskReader(PersonalStorage storage, LogGenerator logger) : base(storage, logger, FolderTree.IsTask) { }

        protected override MapiTask Convert(MapiMessage message) => message.ToMapiMessageItem() as MapiTask;
    }
}
