// Stand-in for the EWS managed API: recurrence patterns. On the wire: {"Type","StartDate","Interval","DaysOfTheWeek",
// "DayOfMonth","DayOfTheWeek","DayOfTheWeekIndex","Month","EndDate","NumberOfOccurrences"}, members a pattern lacks
// left out.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public abstract class Recurrence
    {
        protected Recurrence(DateTime startDate) { StartDate = startDate; }

        public DateTime StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        /// <summary>
        /// EndDate and NumberOfOccurrences can be set together here, and both go on the wire; in
        /// the real API, setting one clears the other, and a count below 1 throws.
        /// </summary>
        public int? NumberOfOccurrences { get; set; }

        public abstract class IntervalPattern : Recurrence
        {
            protected IntervalPattern(DateTime startDate, int interval) : base(startDate) { Interval = interval; }
            /// <summary>
            /// Any value is taken here, zero or negative too; the real IntervalPattern throws for
            /// an interval below 1.
            /// </summary>
            public int Interval { get; set; }
        }

        public sealed class DailyPattern : IntervalPattern
        {
            public DailyPattern(DateTime startDate, int interval) : base(startDate, interval) { }
        }

        public sealed class WeeklyPattern : IntervalPattern
        {
            public WeeklyPattern(DateTime startDate, int interval, params DayOfTheWeek[] daysOfTheWeek) : base(startDate, interval)
            {
                DaysOfTheWeek = new List<DayOfTheWeek>(daysOfTheWeek);
            }
            public List<DayOfTheWeek> DaysOfTheWeek { get; }
        }

        public sealed class MonthlyPattern : IntervalPattern
        {
            public MonthlyPattern(DateTime startDate, int interval, int dayOfMonth) : base(startDate, interval) { DayOfMonth = dayOfMonth; }
            public int DayOfMonth { get; set; }
        }

        public sealed class RelativeMonthlyPattern : IntervalPattern
        {
            public RelativeMonthlyPattern(DateTime startDate, int interval, DayOfTheWeek dayOfTheWeek, DayOfTheWeekIndex dayOfTheWeekIndex)
                : base(startDate, interval) { DayOfTheWeek = dayOfTheWeek; DayOfTheWeekIndex = dayOfTheWeekIndex; }
            public DayOfTheWeek DayOfTheWeek { get; set; }
            public DayOfTheWeekIndex DayOfTheWeekIndex { get; set; }
        }

        public sealed class YearlyPattern : Recurrence
        {
            public YearlyPattern(DateTime startDate, Month month, int dayOfMonth) : base(startDate) { Month = month; DayOfMonth = dayOfMonth; }
            public Month Month { get; set; }
            public int DayOfMonth { get; set; }
        }

        internal JObject ToJson()
        {
            var o = new JObject { ["Type"] = GetType().Name.Replace("Pattern", ""), ["StartDate"] = StartDate };
            if (this is IntervalPattern ip) o["Interval"] = ip.Interval;
            if (this is WeeklyPattern w) o["DaysOfTheWeek"] = new JArray(w.DaysOfTheWeek.Select(d => d.ToString()));
            if (this is MonthlyPattern m) o["DayOfMonth"] = m.DayOfMonth;
            if (this is RelativeMonthlyPattern rm) { o["DayOfTheWeek"] = rm.DayOfTheWeek.ToString(); o["DayOfTheWeekIndex"] = rm.DayOfTheWeekIndex.ToString(); }
            if (this is YearlyPattern y) { o["Month"] = y.Month.ToString(); o["DayOfMonth"] = y.DayOfMonth; }
            if (EndDate.HasValue) o["EndDate"] = EndDate.Value;
            if (NumberOfOccurrences.HasValue) o["NumberOfOccurrences"] = NumberOfOccurrences;
            return o;
        }

        internal static Recurrence FromJson(JObject o)
        {
            DateTime start = Date(o["StartDate"]).GetValueOrDefault();
            int interval = (int?)o["Interval"] ?? 1, day = (int?)o["DayOfMonth"] ?? 1;
            Recurrence r;
            switch ((string)o["Type"])
            {
                case "Daily": r = new DailyPattern(start, interval); break;
                case "Weekly":
                    r = new WeeklyPattern(start, interval, (o["DaysOfTheWeek"] ?? new JArray())
                        .Select(t => (DayOfTheWeek)Enum.Parse(typeof(DayOfTheWeek), (string)t)).ToArray());
                    break;
                case "Monthly": r = new MonthlyPattern(start, interval, day); break;
                case "RelativeMonthly":
                    r = new RelativeMonthlyPattern(start, interval, (DayOfTheWeek)Enum.Parse(typeof(DayOfTheWeek), (string)o["DayOfTheWeek"]),
                        (DayOfTheWeekIndex)Enum.Parse(typeof(DayOfTheWeekIndex), (string)o["DayOfTheWeekIndex"]));
                    break;
                case "Yearly": r = new YearlyPattern(start, (Month)Enum.Parse(typeof(Month), (string)o["Month"]), day); break;
                default: throw new FormatException($"Unknown recurrence type '{o["Type"]}'.");
            }
            r.EndDate = Date(o["EndDate"]);
            r.NumberOfOccurrences = (int?)o["NumberOfOccurrences"];
            return r;
        }

        static DateTime? Date(JToken t) => t == null || t.Type == JTokenType.Null ? (DateTime?)null
            : t.Type == JTokenType.Date ? (DateTime)t
            : DateTime.Parse((string)t, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind);
    }
}
