namespace CommonAPI.PstToO365
{
    /// <summary>Progress of one source file; Status is Pending, Migrating, Completed, Stopped or Error.</summary>
    public class FileProgressEntry
    {
        public string FilePath { get; set; }
        public string Status { get; set; } = "Pending";
        public int ProgressPercent { get; set; }
        public int TotalItems { get; set; }
        public int MigratedItems { get; set; }
    }
}
