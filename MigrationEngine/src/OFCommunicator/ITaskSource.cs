using Aspose.Email.Mapi;

namespace OFCommunicator
{
    /// <summary>Task folders (IPF.Task) and their tasks.</summary>
    public interface ITaskSource : IFolderSource<MapiTask> { }
}
