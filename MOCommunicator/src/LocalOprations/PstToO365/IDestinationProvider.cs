using Aspose.Email.Mapi;
using CommonAPI;
using Microsoft.Exchange.WebServices.Data;
using System.Collections.Generic;

namespace LocalOprations.PstToO365
{
    /// <summary>Folder listing and creation in the destination mailbox.</summary>
    public interface IDestinationProvider
    {
        /// <summary>Child folders of folderId, or the top folders when it is null.</summary>
        List<MailFolder> GetFolders(ref string error, string userId, string folderId = null);

        /// <summary>Id of the new folder; null (or empty) with error set on failure.</summary>
        string CreateFolder(string displayName, string parentFolderId, string userId, ref string error);
    }

    public interface IMailDestination : IDestinationProvider
    {
        void SetUser(UserContext user);
        bool UploadMapiMail(MapiMessage mapi, string ParentFolderId, string UserId, ref string Error);
    }

    public interface IContactDestination : IDestinationProvider
    {
        string UploadContact(CommonAPI.Contact contact, string userId, string folderId, ref string error);
    }

    public interface ICalendarDestination : IDestinationProvider
    {
        string CreateAppointmentMapiInTarget(MapiCalendar sourceAppointment, FolderId targetFolderId, string targetUserSmtp, ref string error);
    }

    public interface ITaskDestination : IDestinationProvider
    {
        string CreateTaskMapiInTarget(MapiTask sourceTask, FolderId targetFolderId, string targetUserSmtp, out string error);
    }
}
