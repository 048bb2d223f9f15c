/*
 * Plugs Graph mail upload into the shared folder walk: the destination is first bound to the
 * mapped user, and each message's success is the upload call's own boolean result.
 */
using Aspose.Email.Mapi;
using CommonAPI;

namespace LocalOprations.PstToO365
{
    /// <summary>Mail folders and messages into the mailbox through Graph.</summary>
    public class MailMigration : FolderMigration<MapiMessage, IMailDestination>
    {
        public MailMigration(ProgressCoordinator progress) : base(progress) { }

        protected override void Begin(IMailDestination dest, UserMapping mapping) => dest.SetUser(new UserContext { User = mapping });

        protected override bool Upload(IMailDestination dest, MapiMessage item, string destFolderId, string userId, ref string error)
            => dest.UploadMapiMail(item, destFolderId, userId, ref error);
    }
}
