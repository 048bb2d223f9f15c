using CommonAPI;

namespace OFCommunicator
{
    /// <summary>Contact folders (IPF.Contact) and their contacts, as Graph contacts.</summary>
    public interface IContactSource : IFolderSource<Contact> { }
}
