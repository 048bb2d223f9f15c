// Stand-in for Aspose.Email.Mapi calendar items: MapiCalendar with attendees, time zone and recurrence.
// Enum values are the MAPI ones ([MS-OXOCAL]: busy status, recurrence pattern and end types, week days, week of the month).
// In JSON a recurrence pattern's class follows its "PatternType" (Day, Week, or a month/year type).
using System;
using Aspose.Email.Storage.Pst;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Aspose.Email.Mapi
{
    public enum MapiCalendarBusyStatus { Free = 0, Tentative = 1, Busy = 2, OutOfOffice = 3, WorkingElsewhere = 4 }

    [Flags]
    public enum MapiCalendarClientIntent { None = 0, Manager = 1, Delegate = 2, DeletedWithNoResponse = 4, RespondedTentative = 0x10, RespondedAccept = 0x20, RespondedDecline = 0x40 }

    public enum MapiCalendarRecurrencePatternType { Day = 0, Week = 1, Month = 2, MonthNth = 3, MonthEnd = 4, HjMonth = 10, HjMonthNth = 11, HjMonthEnd = 12 }

    public enum MapiCalendarRecurrenceEndType { None = 0, EndAfterDate = 0x2021, EndAfterNOccurrences = 0x2022, NeverEnd = 0x2023 }

    [Flags]
    public enum MapiCalendarDayOfWeek { None = 0, Sunday = 1, Monday = 2, Tuesday = 4, Wednesday = 8, Thursday = 0x10, Friday = 0x20, Saturday = 0x40 }

    /// <summary>Which week of the month an Nth pattern falls in; MAPI numbers them 1 to 5, 5 being the last.</summary>
    public enum MapiCalendarRecurrencePatternPosition { None = 0, First = 1, Second = 2, Third = 3, Fourth = 4, Last = 5 }

    public class MapiCalendarTimeZone
    {
        public string KeyName { get; set; }
    }

    public class MapiCalendarAttendees
    {
        public MapiRecipientCollection AppointmentRecipients { get; set; } = new MapiRecipientCollection();
        public MapiRecipientCollection AppointmentUnsendableRecipients { get; set; } = new MapiRecipientCollection();
    }

    [JsonConverter(typeof(RecurrencePatternConverter))]
    public abstract class MapiCalendarRecurrencePattern
    {
        public MapiCalendarRecurrencePatternType PatternType { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public MapiCalendarRecurrenceEndType EndType { get; set; } = MapiCalendarRecurrenceEndType.NeverEnd;
        public uint OccurrenceCount { get; set; }
        /// <summary>Interval in units of the pattern (days, weeks, months).</summary>
        public uint Period { get; set; } = 1;
    }

    public class MapiCalendarDailyRecurrencePattern : MapiCalendarRecurrencePattern
    {
        public MapiCalendarDailyRecurrencePattern() { PatternType = MapiCalendarRecurrencePatternType.Day; }
    }

    public class MapiCalendarWeeklyRecurrencePattern : MapiCalendarRecurrencePattern
    {
        public MapiCalendarWeeklyRecurrencePattern() { PatternType = MapiCalendarRecurrencePatternType.Week; }
        public MapiCalendarDayOfWeek DayOfWeek { get; set; }
    }

    public class MapiCalendarYearlyAndMonthlyRecurrencePattern : MapiCalendarRecurrencePattern
    {
        public MapiCalendarYearlyAndMonthlyRecurrencePattern() { PatternType = MapiCalendarRecurrencePatternType.Month; }
        /// <summary>Day of the month.</summary>
        public uint Day { get; set; }
        /// <summary>For an Nth pattern (such as the second Tuesday): the day of the week and its week of the month.</summary>
        public MapiCalendarDayOfWeek DayOfWeek { get; set; }
        public MapiCalendarRecurrencePatternPosition Position { get; set; }
    }

    public class MapiCalendarRecurrence
    {
        public MapiCalendarRecurrencePattern RecurrencePattern { get; set; }
    }

    /// <summary>Reads a recurrence pattern into the subclass its PatternType names.</summary>
    internal class RecurrencePatternConverter : JsonConverter
    {
        public override bool CanWrite => false;
        public override bool CanConvert(Type t) => typeof(MapiCalendarRecurrencePattern).IsAssignableFrom(t);
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => throw new NotSupportedException();

        public override object ReadJson(JsonReader reader, Type t, object existing, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null) return null;
            var j = JObject.Load(reader);
            var type = j["PatternType"]?.ToObject<MapiCalendarRecurrencePatternType>(serializer) ?? MapiCalendarRecurrencePatternType.Day;
            MapiCalendarRecurrencePattern p = type == MapiCalendarRecurrencePatternType.Day ? new MapiCalendarDailyRecurrencePattern()
                : type == MapiCalendarRecurrencePatternType.Week ? new MapiCalendarWeeklyRecurrencePattern()
                : (MapiCalendarRecurrencePattern)new MapiCalendarYearlyAndMonthlyRecurrencePattern();
            serializer.Populate(j.CreateReader(), p);
            return p;
        }
    }

    public class MapiCalendar : IMapiMessageItem
    {
        public string MessageClass { get; set; } = "IPM.Appointment";
        public string Subject { get; set; }
        public string Body { get; set; }
        public string BodyHtml { get; set; }
        public string Location { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public MapiCalendarTimeZone StartDateTimeZone { get; set; } = new MapiCalendarTimeZone();
        public MapiCalendarClientIntent ClientIntent { get; set; }
        public bool IsAllDay { get; set; }
        public bool ReminderSet { get; set; }
        /// <summary>Minutes before the start.</summary>
        public int ReminderDelta { get; set; }
        public MapiSensitivity Sensitivity { get; set; }
        public MapiCalendarBusyStatus BusyStatus { get; set; } = MapiCalendarBusyStatus.Busy;
        public string[] Categories { get; set; } = new string[0];
        public MapiCalendarAttendees Attendees { get; set; } = new MapiCalendarAttendees();
        public MapiCalendarRecurrence Recurrence { get; set; }
        public MapiAttachmentCollection Attachments { get; set; } = new MapiAttachmentCollection();
        public MapiPropertyCollection Properties { get; set; } = new MapiPropertyCollection();
    }
}
