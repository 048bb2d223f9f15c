// Stand-in for the EWS managed API: a mail item (ItemClass IPM.Note), here only as the item of an item attachment.
namespace Microsoft.Exchange.WebServices.Data
{
    public class EmailMessage : Item
    {
        public EmailMessage(ExchangeService service) : base(service) { }
        internal override string ItemClass => "IPM.Note";
    }
}
