/*
 * Plugs Graph contact upload into the shared folder walk; items arrive already mapped to Graph
 * contacts, and success needs a returned id with no error.
 */
using CommonAPI;
using LocalOprations.PstToO365;

namespace O365MigrationEngine
{
    /// <summary>Contact folders and contacts into the mailbox through Graph.</summary>
    public class ContactMigration : FolderMigration<Contact, IContactDestination>
    {
        public ContactMigration(ProgressCoordinator progress) : base(progress) { }

        /// <summary>
        /// UploadContact takes the user before the folder id, the reverse of this method's order.
        /// </summary>
        protected override bool Upload(IContactDestination dest, Contact item, string destFolderId, string userId, ref string error)
            => Created(dest.UploadContact(item, userId, destFolderId, ref error), error);
    }
}
