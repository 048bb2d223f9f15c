// Stand-in for Aspose.Email.Mapi tasks: MapiTask and MapiTaskStatus (MAPI task status values).
using System;
using Aspose.Email.Storage.Pst;

namespace Aspose.Email.Mapi
{
    public enum MapiTaskStatus { NotStarted = 0, InProgress = 1, Complete = 2, Waiting = 3, Deferred = 4 }

    public class MapiTask : IMapiMessageItem
    {
        public string MessageClass { get; set; } = "IPM.Task";
        public string Subject { get; set; }
        public string Body { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime DueDate { get; set; }
        public MapiTaskStatus Status { get; set; }
        public DateTime DateCompleted { get; set; }
        /// <summary>0 to 100.</summary>
        public int PercentComplete { get; set; }
        public MapiSensitivity Sensitivity { get; set; }
        public bool ReminderSet { get; set; }
        public DateTime ReminderTime { get; set; }
        public string[] Categories { get; set; } = new string[0];
        public string[] Companies { get; set; } = new string[0];
        public string Mileage { get; set; }
        public string Billing { get; set; }
        public MapiCalendarRecurrencePattern Recurrence { get; set; }
        public MapiPropertyCollection Properties { get; set; } = new MapiPropertyCollection();
    }
}
