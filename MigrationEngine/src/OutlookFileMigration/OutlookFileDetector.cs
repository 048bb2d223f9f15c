/*
 * Sorts an Outlook data file into PST, OST or Unknown from its first ten bytes without throwing.
 * An open or read exception and a header matching neither signature are both logged, through a
 * logger that may be null, and both give Unknown.
 */
using CommonAPI;
using System;
using System.IO;

namespace OutlookFileMigration
{
    /// <summary>Tells a PST from an OST by the header: "!BDN" at 0, then "SM" (PST) or "SO" (OST) at 8.</summary>
    public static class OutlookFileDetector
    {
        public static OutlookFileType Detect(string path, LogGenerator logger)
        {
            try
            {
                var header = new byte[10];
                int read = 0;
                using (var stream = File.OpenRead(path))
                {
                    // Read may return fewer bytes than asked, so this loops until ten bytes are in
                    // or the stream ends.
                    int n;
                    while (read < header.Length && (n = stream.Read(header, read, header.Length - read)) > 0) read += n;
                }
                // A file under ten bytes falls through to the warning, as does an 'S' at 8
                // followed by neither 'M' nor 'O'.
                if (read == header.Length && header[0] == '!' && header[1] == 'B' && header[2] == 'D' && header[3] == 'N' && header[8] == 'S')
                {
                    if (header[9] == 'M') return OutlookFileType.Pst;
                    if (header[9] == 'O') return OutlookFileType.Ost;
                }
                logger?.WriteLog("[WARN] No PST/OST header in " + path, "Detect");
            }
            catch (Exception ex)
            {
                logger?.WriteLog("[ERROR] Cannot read " + path + ": " + ex.Message, "Detect");
            }
            return OutlookFileType.Unknown;
        }
    }
}
