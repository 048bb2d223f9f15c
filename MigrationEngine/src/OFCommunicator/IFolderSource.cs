using CommonAPI;
using System.Collections.Generic;

namespace OFCommunicator
{
    /// <summary>
    /// The folders of one class in a source file and their items. Folder Id is the path from the
    /// root ("Inbox/Projects"); ParentId is the Id of the nearest ancestor of the same class (null at top).
    /// </summary>
    public interface IFolderSource<T> where T : class
    {
        /// <summary>Folders of the class in tree order (every parent before its children); the root is not listed.</summary>
        List<MailFolder> GetFolders();

        /// <summary>The items of the folder; an item that could not be read is yielded as null.</summary>
        IEnumerable<T> GetItems(string folderId);
    }
}
