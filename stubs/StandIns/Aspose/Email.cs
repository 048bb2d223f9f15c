// Stand-in for Aspose.Email (root namespace): MailMessage parsed by MimeKit, the EML save option,
// and a License that accepts no licence.
using System;
using System.IO;
using MimeKit;

namespace Aspose.Email
{
    public class MailMessage
    {
        internal MimeMessage Mime { get; private set; }

        /// <summary>Parses a MIME message (EML) from the stream.</summary>
        public static MailMessage Load(Stream stream) => new MailMessage { Mime = MimeMessage.Load(stream) };
    }

    public class SaveOptions
    {
        /// <summary>Saving as EML (MIME); the only format this stand-in writes.</summary>
        public static SaveOptions DefaultEml { get; } = new SaveOptions();
    }

    public class License
    {
        /// <summary>No licence is ever applied: always throws, and nothing changes behaviour.</summary>
        public void SetLicense(Stream stream) =>
            throw new InvalidOperationException("No licence can be applied in this stand-in");
    }
}
