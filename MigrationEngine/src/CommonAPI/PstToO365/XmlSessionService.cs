using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace CommonAPI.PstToO365
{
    /// <summary>
    /// The job's session log (Sessions.xml): &lt;Sessions&gt;&lt;Session Id Start End Status Remark/&gt;&lt;/Sessions&gt;,
    /// one element per run, times in UTC ISO 8601.
    /// </summary>
    public class XmlSessionService
    {
        private static readonly object s_lock = new object();
        private readonly string m_path;

        public XmlSessionService(string jobId)
        {
            m_path = PathHelper.GetSessionXmlPath(jobId);
        }

        /// <summary>Appends a Running session and returns its new id.</summary>
        public string StartSession()
        {
            string id = Guid.NewGuid().ToString("N");
            Change(root => root.Add(new XElement("Session",
                new XAttribute("Id", id),
                new XAttribute("Start", DateTime.UtcNow.ToString("o")),
                new XAttribute("Status", "Running"))));
            return id;
        }

        /// <summary>Sets End, Status and Remark (a null remark leaves none) of the session.</summary>
        public void EndSession(string sessionId, string status, string remark = null)
        {
            Change(root =>
            {
                var session = root.Elements("Session").FirstOrDefault(e => (string)e.Attribute("Id") == sessionId);
                if (session == null) return;
                session.SetAttributeValue("End", DateTime.UtcNow.ToString("o"));
                session.SetAttributeValue("Status", status);
                session.SetAttributeValue("Remark", remark);
            });
        }

        private void Change(Action<XElement> change)
        {
            lock (s_lock)
            {
                var doc = File.Exists(m_path) && new FileInfo(m_path).Length > 0
                    ? XDocument.Load(m_path)
                    : new XDocument(new XElement("Sessions"));
                change(doc.Root);
                doc.Save(m_path);
            }
        }
    }
}
