// Stand-in for the EWS managed API: a task item (ItemClass IPM.Task).
using System;

namespace Microsoft.Exchange.WebServices.Data
{
    public class Task : Item
    {
        public Task(ExchangeService service) : base(service) { }
        internal override string ItemClass => "IPM.Task";

        /// <summary>Loads the whole stored item (the property set has no field on the wire).</summary>
        public static Task Bind(ExchangeService service, ItemId id, PropertySet propertySet) => Bind(new Task(service), id);

        public DateTime? StartDate { get => Get<DateTime?>(); set => Set(value); }
        public DateTime? DueDate { get => Get<DateTime?>(); set => Set(value); }
        public DateTime? CompleteDate { get => Get<DateTime?>(); set => Set(value); }
        public TaskStatus Status { get => Get<TaskStatus>(); set => Set(value); }
        public double PercentComplete { get => Get<double>(); set => Set(value); }
        public Recurrence Recurrence { get => Get<Recurrence>(); set => Set(value); }
        public string Mileage { get => Get<string>(); set => Set(value); }
        public string BillingInformation { get => Get<string>(); set => Set(value); }
        public int? ActualWork { get => Get<int?>(); set => Set(value); }
        public StringList Companies { get => GetList<StringList>(); set => Set(value); }
        public StringList Contacts { get => GetList<StringList>(); set => Set(value); }
    }
}
