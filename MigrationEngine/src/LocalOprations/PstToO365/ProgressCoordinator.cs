using Aspose.Email.Storage.Pst;
using CommonAPI.PstToO365;
using OFCommunicator;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LocalOprations.PstToO365
{
    /// <summary>
    /// One source file's entry in the progress file, shared by the four migrations of that file:
    /// TotalItems counted up front, then MigratedItems and ProgressPercent moved by each migrated item.
    /// </summary>
    public class ProgressCoordinator
    {
        private readonly FileProgressWriter m_writer;
        private readonly string m_sourcePath;
        private readonly HashSet<string> m_selected;
        private readonly bool m_allSelected;
        private int m_total;
        private int m_done;

        public ProgressCoordinator(FileProgressWriter writer, string sourcePath, List<string> selectedFolders, bool allSelected)
        {
            m_writer = writer;
            m_sourcePath = sourcePath;
            m_selected = new HashSet<string>(selectedFolders ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            m_allSelected = allSelected;
        }

        /// <summary>Opens the file and counts the items of the selected folders of every migrated class.</summary>
        public void CountAndSetTotal()
        {
            using (var storage = PersonalStorage.FromFile(m_sourcePath, false))
            {
                m_total = FolderTree.Walk(storage, FolderTree.IsMigrated)
                    .Where(f => m_allSelected || m_selected.Contains(f.Folder.Id))
                    .Sum(f => f.Info.ContentCount);
            }
            m_done = 0;
            Write(entry =>
            {
                entry.TotalItems = m_total;
                entry.MigratedItems = 0;
                entry.ProgressPercent = 0;
            });
        }

        /// <summary>One more item migrated: ProgressPercent = done * 100 / total.</summary>
        public void ItemDone()
        {
            m_done++;
            Write(entry =>
            {
                entry.MigratedItems = m_done;
                entry.ProgressPercent = m_total > 0 ? Math.Min(100, m_done * 100 / m_total) : 0;
            });
        }

        private void Write(Action<FileProgressEntry> change)
        {
            m_writer.Update(state =>
            {
                var entry = state.Files.FirstOrDefault(f => f.FilePath == m_sourcePath);
                if (entry == null)
                    state.Files.Add(entry = new FileProgressEntry { FilePath = m_sourcePath, Status = "Pending" });
                change(entry);
                state.LastUpdated = DateTime.UtcNow;
            });
        }
    }
}
