/*
 * One source file's row in a session mapping file: its mailbox, status and remark.
 */
namespace CommonAPI.PstToO365
{
    public class SessionFileMappingEntry
    {
        public string SourcePath { get; set; }
        public string DestinationUser { get; set; }
        public StatusEnum status { get; set; }
        public string Remark { get; set; }
    }
}
