// Stand-in for the EWS managed API: the enumerations the library uses; values travel as their names.
namespace Microsoft.Exchange.WebServices.Data
{
    public enum ExchangeVersion { Exchange2007_SP1, Exchange2010, Exchange2010_SP1, Exchange2010_SP2, Exchange2013, Exchange2013_SP1 }
    public enum ConnectingIdType { PrincipalName, SID, SmtpAddress }
    public enum WellKnownFolderName { MsgFolderRoot, Calendar, Contacts, Tasks, Inbox, Drafts, SentItems, DeletedItems }
    public enum FolderTraversal { Shallow, Deep, SoftDeleted }
    public enum BasePropertySet { IdOnly, FirstClassProperties }
    public enum BodyType { HTML, Text }
    public enum DayOfTheWeek { Sunday, Monday, Tuesday, Wednesday, Thursday, Friday, Saturday, Day, Weekday, WeekendDay }
    public enum DayOfTheWeekIndex { First, Second, Third, Fourth, Last }
    public enum Month { January = 1, February, March, April, May, June, July, August, September, October, November, December }
    public enum Importance { Low, Normal, High }
    public enum Sensitivity { Normal, Personal, Private, Confidential }
    public enum TaskStatus { NotStarted, InProgress, Completed, WaitingOnOthers, Deferred }
    public enum LegacyFreeBusyStatus { Free, Tentative, Busy, OOF, WorkingElsewhere, NoData }
    public enum SendInvitationsMode { SendToNone, SendOnlyToAll, SendToAllAndSaveCopy }

    /// <summary>Error codes a server answer can carry (ErrorCode by name); other codes are cast from numbers by callers.</summary>
    public enum ServiceError
    {
        NoError, ErrorAccessDenied, ErrorFolderExists, ErrorInvalidRequest, ErrorItemNotFound,
        ErrorNonExistentMailbox, ErrorQuotaExceeded, ErrorServerBusy
    }
}
