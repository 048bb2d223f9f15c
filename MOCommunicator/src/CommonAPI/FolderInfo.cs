namespace CommonAPI
{
    /// <summary>Id and name of an EWS folder.</summary>
    public class FolderInfo
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
    }
}
