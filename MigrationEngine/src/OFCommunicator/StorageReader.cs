/*
 * Lists the folders of one class in an opened storage file and caches each folder's info by path,
 * so GetItems can find the folder later. GetItems extracts and converts that folder's messages
 * lazily, one per iteration step. A message the subclass rejects is skipped, while one that throws
 * while being read is logged and yielded as null, for the caller to count as failed.
 */
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using CommonAPI;
using System;
using System.Collections.Generic;
using System.Linq;
using FolderInfo = Aspose.Email.Storage.Pst.FolderInfo;

namespace OFCommunicator
{
    /// <summary>The folders of one class in an opened PST/OST and their items; what the readers share.</summary>
    public abstract class StorageReader<T> : IFolderSource<T> where T : class
    {
        private readonly PersonalStorage m_storage;
        private readonly Func<string, bool> m_isClass;
        private Dictionary<string, FolderInfo> m_folders;
        protected readonly LogGenerator m_logger;

        protected StorageReader(PersonalStorage storage, LogGenerator logger, Func<string, bool> isClass)
        {
            m_storage = storage;
            m_logger = logger;
            m_isClass = isClass;
        }

        /// <summary>The item made from a stored message, or null to leave the message out (not of this class).</summary>
        protected abstract T Convert(MapiMessage message);

        public List<MailFolder> GetFolders()
        {
            var walk = FolderTree.Walk(m_storage, m_isClass);
            m_folders = new Dictionary<string, FolderInfo>();
            foreach (var (folder, info) in walk)
                if (!m_folders.ContainsKey(folder.Id)) m_folders[folder.Id] = info;
            return walk.Select(w => w.Folder).ToList();
        }

        public IEnumerable<T> GetItems(string folderId)
        {
            // GetItems also works without a prior GetFolders call, since it builds the map itself.
            if (m_folders == null) GetFolders();
            // An unknown folder id yields nothing instead of throwing.
            if (!m_folders.TryGetValue(folderId, out var info)) yield break;
            foreach (var messageInfo in info.GetContents())
            {
                T item = null;
                bool leaveOut = false;
                try
                {
                    item = Convert(m_storage.ExtractMessage(messageInfo));
                    leaveOut = item == null;
                }
                catch (Exception ex)
                {
                    m_logger?.WriteLog($"[ERROR] Item in '{folderId}' could not be read: {ex.Message}", "GetItems");
                }
                // After a read error leaveOut stays false and null is yielded; when Convert
                // returns null, nothing is yielded.
                if (!leaveOut) yield return item;
            }
        }
    }
}
