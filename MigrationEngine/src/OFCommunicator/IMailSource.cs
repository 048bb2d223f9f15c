using Aspose.Email.Mapi;

namespace OFCommunicator
{
    /// <summary>Mail folders (IPF.Note or no class) and their messages.</summary>
    public interface IMailSource : IFolderSource<MapiMessage> { }
}
