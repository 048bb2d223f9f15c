// Stand-in for the EWS managed API: identities (mailbox, impersonation, credentials, folder and item ids).
using Newtonsoft.Json.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public class Mailbox
    {
        public Mailbox(string smtpAddress) { Address = smtpAddress; }
        public string Address { get; set; }
    }

    public class ImpersonatedUserId
    {
        public ImpersonatedUserId(ConnectingIdType idType, string id) { IdType = idType; Id = id; }
        public ConnectingIdType IdType { get; set; }
        public string Id { get; set; }
    }

    public abstract class ExchangeCredentials { }

    /// <summary>Sends the token as "Authorization: Bearer {token}".</summary>
    public class OAuthCredentials : ExchangeCredentials
    {
        public OAuthCredentials(string token) { Token = token; }
        internal string Token { get; }
    }

    /// <summary>A folder by unique id, or a well-known folder, optionally of a named mailbox.</summary>
    public class FolderId
    {
        public FolderId(string uniqueId) { UniqueId = uniqueId; }
        public FolderId(WellKnownFolderName folderName) { FolderName = folderName; }
        public FolderId(WellKnownFolderName folderName, Mailbox mailbox) : this(folderName) { Mailbox = mailbox; }
        public string UniqueId { get; }
        public WellKnownFolderName? FolderName { get; }
        public Mailbox Mailbox { get; }
        public override string ToString() => UniqueId ?? FolderName.ToString();
        internal JObject ToJson() => UniqueId != null ? new JObject { ["Id"] = UniqueId } : new JObject { ["WellKnown"] = FolderName.ToString() };
    }

    public class ItemId
    {
        public ItemId(string uniqueId) { UniqueId = uniqueId; }
        public string UniqueId { get; }
        public override string ToString() => UniqueId;
    }
}
