using CommonAPI;
using CommonAPI.PstToO365;
using OFCommunicator;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LocalOprations.PstToO365
{
    /// <summary>
    /// The walk every item type shares: each selected source folder is found (by name, case-insensitive)
    /// or created under its mapped parent in the destination mailbox, then its items are uploaded one by one.
    /// Failed items are counted and reported at the end as one exception.
    /// </summary>
    public abstract class FolderMigration<TItem, TDest> where TItem : class where TDest : IDestinationProvider
    {
        /// <summary>A trial migrates at most this many items of each folder.</summary>
        public const int TrialItemsPerFolder = 10;

        private readonly ProgressCoordinator m_progress;

        protected FolderMigration(ProgressCoordinator progress)
        {
            m_progress = progress;
        }

        /// <summary>Uploads one item into the destination folder; false (error set) on failure.</summary>
        protected abstract bool Upload(TDest dest, TItem item, string destFolderId, string userId, ref string error);

        /// <summary>An upload that answers with an id succeeded when the id is there and no error was set.</summary>
        protected static bool Created(string id, string error) => !string.IsNullOrEmpty(id) && string.IsNullOrEmpty(error);

        /// <summary>Called once before the walk.</summary>
        protected virtual void Begin(TDest dest, UserMapping mapping) { }

        public void Initialize(Job job, IFolderSource<TItem> source, TDest dest, ItemTypeEnum itemType,
            UserMapping mapping, ExecutionController ctrl, LogGenerator logger, bool isDemo)
        {
            string userId = mapping.DestinationUser.UserId;
            var selected = new HashSet<string>(mapping.SelectedFolders ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            var destIds = new Dictionary<string, string>();   // source folder Id -> destination folder id
            int failed = 0;
            Begin(dest, mapping);

            foreach (var folder in source.GetFolders())
            {
                if (!mapping.filterAllFolderSelected && !selected.Contains(folder.Id)) continue;

                string parentDestId = folder.ParentId != null && destIds.TryGetValue(folder.ParentId, out var p) ? p : null;
                string destFolderId = ResolveFolder(dest, folder.DisplayName, parentDestId, userId, logger);
                var items = source.GetItems(folder.Id);
                if (isDemo) items = items.Take(TrialItemsPerFolder);
                if (destFolderId == null)
                {
                    int lost = items.Count();
                    failed += lost;
                    logger.WriteLog($"[ERROR] {itemType} folder '{folder.Id}' unavailable in {userId}; {lost} item(s) not migrated", "Initialize");
                    continue;
                }
                destIds[folder.Id] = destFolderId;

                foreach (var item in items)
                {
                    if (ctrl.CheckExecutionState() == JobExecutionStateEnum.Paused) ctrl.WaitIfPaused();
                    if (ctrl.ShouldStop())
                    {
                        logger.WriteLog($"[INFO] {itemType} migration stopped in '{folder.Id}'; {failed} item(s) had failed", "Initialize");
                        return;
                    }

                    string error = null;
                    bool done = false;
                    try
                    {
                        done = item != null && Upload(dest, item, destFolderId, userId, ref error);
                    }
                    catch (Exception ex)
                    {
                        error = ex.Message;
                    }

                    if (done)
                    {
                        m_progress.ItemDone();
                    }
                    else
                    {
                        failed++;
                        logger.WriteLog($"[ERROR] {itemType} item in '{folder.Id}' failed: {(item == null ? "unreadable in source" : error)}", "Initialize");
                    }
                }
            }

            if (failed > 0)
                throw new Exception($"{failed} {itemType} item(s) failed to migrate");
        }

        /// <summary>The destination folder of that name under the parent, created when missing; null when neither works.</summary>
        private static string ResolveFolder(TDest dest, string name, string parentId, string userId, LogGenerator logger)
        {
            string id = FindFolder(dest, name, parentId, userId);
            if (id != null) return id;

            string error = null;
            id = dest.CreateFolder(name, parentId, userId, ref error);
            if (string.IsNullOrEmpty(id))
                id = FindFolder(dest, name, parentId, userId);   // it may exist already (e.g. a name conflict)
            if (id == null)
                logger.WriteLog($"[ERROR] Folder '{name}' could not be found or created: {error}", "ResolveFolder");
            return id;
        }

        private static string FindFolder(TDest dest, string name, string parentId, string userId)
        {
            string error = null;
            string id = dest.GetFolders(ref error, userId, parentId)?
                .FirstOrDefault(f => string.Equals(f.DisplayName, name, StringComparison.OrdinalIgnoreCase))?.Id;
            return string.IsNullOrEmpty(id) ? null : id;
        }
    }
}
