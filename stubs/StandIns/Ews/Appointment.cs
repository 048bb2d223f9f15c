// Stand-in for the EWS managed API: a calendar item (ItemClass IPM.Appointment).
using System;

namespace Microsoft.Exchange.WebServices.Data
{
    public class Appointment : Item
    {
        public Appointment(ExchangeService service) : base(service) { }
        internal override string ItemClass => "IPM.Appointment";

        /// <summary>Loads the whole stored item (the property set has no field on the wire).</summary>
        public static Appointment Bind(ExchangeService service, ItemId id, PropertySet propertySet) => Bind(new Appointment(service), id);

        /// <summary>The server sends no invitations, so every mode saves the same way.</summary>
        public void Save(FolderId destinationFolderId, SendInvitationsMode sendInvitationsMode) => Save(destinationFolderId);

        public DateTime Start { get => Get<DateTime>(); set => Set(value); }
        public DateTime End { get => Get<DateTime>(); set => Set(value); }
        public TimeZoneInfo StartTimeZone { get => Get<TimeZoneInfo>(); set => Set(value); }
        public TimeZoneInfo EndTimeZone { get => Get<TimeZoneInfo>(); set => Set(value); }
        public bool IsAllDayEvent { get => Get<bool>(); set => Set(value); }
        public string Location { get => Get<string>(); set => Set(value); }
        public LegacyFreeBusyStatus LegacyFreeBusyStatus { get => Get<LegacyFreeBusyStatus>(); set => Set(value); }
        public Recurrence Recurrence { get => Get<Recurrence>(); set => Set(value); }
        public AttendeeCollection RequiredAttendees => GetList<AttendeeCollection>();
        public AttendeeCollection OptionalAttendees => GetList<AttendeeCollection>();
    }
}
