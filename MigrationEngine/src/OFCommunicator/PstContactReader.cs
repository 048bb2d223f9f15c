using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using CommonAPI;

namespace OFCommunicator
{
    /// <summary>The contact folders of a PST and their contacts as Graph contacts; other items there are left out.</summary>
    public class PstContactReader : StorageReader<Contact>, IContactSource
    {
        public PstContactReader(PersonalStorage storage, LogGenerator logger) : base(storage, logger, FolderTree.IsContact) { }

        protected override Contact Convert(MapiMessage message) =>
            message.ToMapiMessageItem() is MapiContact contact ? ContactMapper.ToContact(contact) : null;
    }
}
