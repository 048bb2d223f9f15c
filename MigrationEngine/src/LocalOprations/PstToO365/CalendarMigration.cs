/*
 * Plugs EWS appointment creation into the shared folder walk; an appointment counts as uploaded
 * only when the destination returns an id and leaves the error empty.
 */
using Aspose.Email.Mapi;
using Microsoft.Exchange.WebServices.Data;

namespace LocalOprations.PstToO365
{
    /// <summary>Calendar folders and appointments into the mailbox through EWS.</summary>
    public class CalendarMigration : FolderMigration<MapiCalendar, ICalendarDestination>
    {
        public CalendarMigration(ProgressCoordinator progress) : base(progress) { }

        protected override bool Upload(ICalendarDestination dest, MapiCalendar item, string destFolderId, string userId, ref string error)
            => Created(dest.CreateAppointmentMapiInTarget(item, new FolderId(destFolderId), userId, ref error), error);
    }
}
