using System;
using System.Collections.Generic;

namespace CommonAPI
{
    /// <summary>Outcome of a message listing: the ids and creation times on success.</summary>
    public class MessageOperationResult
    {
        public bool IsSuccess { get; set; }
        public string ErrorMessage { get; set; }
        public Exception Exception { get; set; }
        public List<MailMessageInfo> Data { get; set; }
    }

    /// <summary>Outcome of a MIME download: the raw message bytes on success.</summary>
    public class MimeOperationResult
    {
        public bool IsSuccess { get; set; }
        public string ErrorMessage { get; set; }
        public Exception Exception { get; set; }
        public byte[] MimeBytes { get; set; }
    }

    public class MailMessageInfo
    {
        public string MessageId { get; set; }
        public DateTime CreatedDateTime { get; set; }
    }
}
