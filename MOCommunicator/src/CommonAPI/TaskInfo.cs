namespace CommonAPI
{
    /// <summary>Id and subject of an EWS task.</summary>
    public class TaskInfo
    {
        public string Id { get; set; }
        public string Subject { get; set; }
    }
}
