/*
 * AuditRecord holds one audit event as strings. It is built either from the <audit> XML that
 * AuditClient.AddEvent produces or from a SQL Server result row. The XML constructors chain from
 * bytes (UTF-8) to string to XmlReader, then read each child element by its short name and fill in
 * defaults: the current time for a missing et, "Live" for a missing env, and optionally a new
 * GUID. Values are read-only afterward, except RemoteAddr, which SetRemoteAddr sets.
 */
using System;
using System.Data.SqlClient;
using System.Xml;
using System.IO;
using System.Text;

namespace DbAuditServer
{
    public class AuditRecord
    {
        public string AuditId { get; private set; }

        public string EventTime { get; private set; }

        public String Component { get; private set; }

        public String InternalUser { get; private set; }

        public String ExternalUser { get; private set; }

        public String Action { get; private set; }

        public String Subaction { get; private set; }

        public String RemoteAddr { get; private set; }

        public String RemoteID { get; private set; }

        public String Environment { get; private set; }

        public String Message { get; private set; }

        public String DocGUID { get; private set; }

        public String Payload { get; private set; }

        public AuditRecord(byte[] xmlBytes) : this(xmlBytes, false)
        {
        }

        /// <summary>
        /// Bytes are decoded as UTF-8 before parsing.
        /// </summary>
        public AuditRecord(byte[] xmlBytes, bool newGUIDIfNeeded) : this(Encoding.UTF8.GetString(xmlBytes), newGUIDIfNeeded)
        {
        }

        public AuditRecord(string xml) : this(xml, false)
        {
        }
 
        public AuditRecord(String xml, bool newGUIDIfNeeded) : 
            this (XmlReader.Create(new StringReader(xml)), newGUIDIfNeeded)
        {
        }

        private AuditRecord(XmlReader reader, bool newGUIDIfNeeded)
        {
            XmlDocument xmlDoc = new XmlDocument();
            // ReadNode reads the first node from the reader, which for AddEvent's output is the
            // whole <audit> element.
            XmlNode mainNode = xmlDoc.ReadNode(reader);

            // Kept as the original string; AuditClient.AddEvent(AuditRecord) converts it back with
            // Convert.ToDateTime.
            EventTime = NodeValueOrNull(mainNode, "/et");
            if (String.IsNullOrEmpty(EventTime))
            {
                EventTime = DateTime.Now.ToString();
            }
            Component = NodeValueOrNull(mainNode, "/c");
            InternalUser = NodeValueOrNull(mainNode, "/iu");
            ExternalUser = NodeValueOrNull(mainNode, "/eu");
            Action = NodeValueOrNull(mainNode, "/a");
            Subaction = NodeValueOrNull(mainNode, "/sa");
            RemoteID = NodeValueOrNull(mainNode, "/ri");
            Environment = NodeValueOrNull(mainNode, "/env");
            if (String.IsNullOrEmpty(Environment))
            {
                Environment = "Live";
            }
            Message = NodeValueOrNull(mainNode, "/msg");
            DocGUID = NodeValueOrNull(mainNode, "/guid");
            Payload = NodeValueOrNull(mainNode, "/xml");

            // A GUID is generated only when asked for and none was supplied, so records that
            // already have one keep it.
            if (newGUIDIfNeeded && String.IsNullOrEmpty(DocGUID))
            {
                DocGUID = Guid.NewGuid().ToString();
            }
        }

        /// <summary>
        /// GetOrdinal throws if a named column is missing, so the query must select every column
        /// read here, including AuditTime.
        /// </summary>
        public AuditRecord(SqlDataReader reader)
        {
            if (!reader.IsDBNull(reader.GetOrdinal("AuditID")))
            {
                AuditId = reader.GetInt32(reader.GetOrdinal("AuditID")).ToString();
            }

            // prefer value of EventTime column, in case Reader has selected it for us
            if (!reader.IsDBNull(reader.GetOrdinal("EventTime")))
            {
                EventTime = reader.GetDateTime(reader.GetOrdinal("EventTime")).ToString();
            }

            // AuditTime is used only when EventTime is NULL, and it is read without its own NULL
            // check.
            if (String.IsNullOrEmpty(EventTime))
            {
                EventTime = reader.GetDateTime(reader.GetOrdinal("AuditTime")).ToString();
            }

            if (!reader.IsDBNull(reader.GetOrdinal("Component")))
            {
                Component = reader.GetString(reader.GetOrdinal("Component"));
            }

            if (!reader.IsDBNull(reader.GetOrdinal("InternalUser")))
            {
                InternalUser = reader.GetString(reader.GetOrdinal("InternalUser"));
            }

            if (!reader.IsDBNull(reader.GetOrdinal("ExternalUser")))
            {
                ExternalUser = reader.GetString(reader.GetOrdinal("ExternalUser"));
            }

            if (!reader.IsDBNull(reader.GetOrdinal("Action")))
            {
                // Action is read as an int column and stored as its decimal string.
                Action = reader.GetInt32(reader.GetOrdinal("Action")).ToString();
            }

            if (!reader.IsDBNull(reader.GetOrdinal("Subaction")))
            {
                Subaction = reader.GetString(reader.GetOrdinal("Subaction"));
            }

            if (!reader.IsDBNull(reader.GetOrdinal("RemoteAddr")))
            {
                RemoteAddr = reader.GetString(reader.GetOrdinal("RemoteAddr"));
            }

            if (!reader.IsDBNull(reader.GetOrdinal("RemoteID")))
            {
                RemoteID = reader.GetString(reader.GetOrdinal("RemoteID"));
            }

            if (!reader.IsDBNull(reader.GetOrdinal("Environment")))
            {
                Environment = reader.GetString(reader.GetOrdinal("Environment"));
            }
            if (!reader.IsDBNull(reader.GetOrdinal("Message")))
            {
                Message = reader.GetString(reader.GetOrdinal("Message"));
            }

            if (!reader.IsDBNull(reader.GetOrdinal("DocGUID")))
            {
                // DocGUID must be a uniqueidentifier column because it is read with GetGuid.
                DocGUID = reader.GetGuid(reader.GetOrdinal("DocGUID")).ToString();
            }

            if (!reader.IsDBNull(reader.GetOrdinal("PayloadString")))
            {
                Payload = reader.GetString(reader.GetOrdinal("PayloadString"));
            }
        }

        public void SetRemoteAddr(string remoteAddr)
        {
            RemoteAddr = remoteAddr;
        }

        /// <summary>
        /// Returns null when the node or the selected element is absent.
        /// </summary>
        private String NodeValueOrNull(XmlNode xmlNode, String selector)
        {
            if (xmlNode == null)
            {
                return (null);
            }

            XmlNode selectedNode = xmlNode.SelectSingleNode(selector);

            if (selectedNode == null)
            {
                return (null);
            }

            // some values my be single things such as <BatchID>blah</BatchID>
            // others may be xml docs <BatchBefore><BatchInfo><ProfileName>...</ProfileName></BatchInfo></BatchBefore>

            if (selectedNode.Name == "xml")
            {
                // Only the element named "xml" is returned as raw markup, so a nested payload
                // survives intact.
                return selectedNode.InnerXml;
            }
            else
            {
                // Other elements return text with escapes decoded; for example, <msg>a &amp;
                // b</msg> gives "a & b".
                return selectedNode.InnerText;
            }
        }
  }
}
