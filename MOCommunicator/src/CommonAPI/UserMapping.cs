using System.Collections.Generic;

namespace CommonAPI
{
    /// <summary>
    /// One job mapping: SourceUser.UserId is the PST/OST path, DestinationUser.UserId the target
    /// mailbox; SelectedFolders are folder paths from the root ("Inbox/Projects").
    /// </summary>
    public class UserMapping
    {
        public MappingUser SourceUser { get; set; }
        public MappingUser DestinationUser { get; set; }
        public List<string> SelectedFolders { get; set; } = new List<string>();
        public bool filterAllFolderSelected { get; set; }
    }

    public class MappingUser
    {
        public string UserId { get; set; }
        public string DisplayName { get; set; }
    }

    /// <summary>The mapping a destination works for.</summary>
    public class UserContext
    {
        public UserMapping User { get; set; }
    }
}
