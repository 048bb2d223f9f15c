/*
 * Plugs EWS task creation into the shared folder walk; a task counts as uploaded only when an id
 * comes back and no error was set.
 */
using Aspose.Email.Mapi;
using Microsoft.Exchange.WebServices.Data;

namespace LocalOprations.PstToO365
{
    /// <summary>Task folders and tasks into the mailbox through EWS.</summary>
    public class TaskMigration : FolderMigration<MapiTask, ITaskDestination>
    {
        public TaskMigration(ProgressCoordinator progress) : base(progress) { }

        /// <summary>
        /// Here error is an out argument, so the destination assigns it on every call.
        /// </summary>
        protected override bool Upload(ITaskDestination dest, MapiTask item, string destFolderId, string userId, ref string error)
            => Created(dest.CreateTaskMapiInTarget(item, new FolderId(destFolderId), userId, out error), error);
    }
}
