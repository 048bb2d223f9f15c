/*
 * Possible results of the header check, with Unknown for a file matching neither signature.
 */
namespace OutlookFileMigration
{
    public enum OutlookFileType { Unknown, Pst, Ost }
}
