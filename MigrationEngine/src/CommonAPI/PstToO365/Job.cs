using System.Collections.Generic;

namespace CommonAPI.PstToO365
{
    /// <summary>The job file the front end writes: where to migrate, what, and which file goes to which mailbox.</summary>
    public class Job
    {
        public string Id { get; set; }
        public string SessionId { get; set; }
        public DestinationCredential DestinationCredential { get; set; }
        public List<ItemTypeEnum> ItemTypes { get; set; }
        public List<UserMapping> UserMappingList { get; set; }
    }
}
