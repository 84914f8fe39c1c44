/*
 * Queues audit events in a local SQLite table and sends them to a remote audit server. Sending
 * uses either a raw TCP socket with length-prefixed binary frames or, when the UseHttp app setting
 * is true, JSON posted to an HTTP proxy that is given the server name and port. AuditEvent is the
 * sending path: it rereads the app settings, connects or checks the connection, fetches the
 * server's filter rules once through GetAuditFilter, and drops events the filter rejects. It
 * passes the remaining events to SendMessage. AddEvent is a separate path that builds a compact
 * XML record and inserts it into the TEMPAUDIT table under the common application data folder.
 * Connection state lives in the isConnected and isConnectedHttp flags, which each call resets
 * against each other according to the transport chosen.
 */
using System;
using System.Xml;
using System.IO;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.Data;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.Data.Common;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DbAuditServer;


namespace DbAuditDLL
{
    public class AuditClient : IDisposable
    {
        private String serverName = null;
        private int serverPort = 0;
        private TcpClient serverConnection = null;
        private bool isConnected = false;
        /// <summary>
        /// Refreshed from the isselfsigned app setting on every AuditEvent call; when true, the
        /// HTTPS certificate check also accepts a chain error on its own.
        /// </summary>
        private bool isselfsigned = false;
        /// <summary>
        /// Set only by the HTTP branch of checkConnection, from the proxy's "connected" answer.
        /// </summary>
        private bool isConnectedHttp =false;
        /// <summary>
        /// Stays null until GetAuditFilter parses a reply; after that it is reused for the life of
        /// this instance and never refreshed.
        /// </summary>
        private AuditFilter auditFilter = null;
        /// <summary>
        /// File name only; the full path is CommonApplicationData\V1\DbAudit.SQLite, built
        /// separately in EnsureDatabaseExists and SaveMessage.
        /// </summary>
        private String DBFileName = "DbAudit.SQLite";
        /// <summary>
        /// Read from the V1AuditLogName environment variable on each SaveMessage call; null or
        /// empty makes the SQLite log handler write nothing.
        /// </summary>
        private String debugLogName = null;
        /// <summary>
        /// Per-instance guard so this instance subscribes to the static SQLiteLog.Log event at most
        /// once.
        /// </summary>
        private bool addedLogHandler = false;
        /// <summary>
        /// Seconds to wait for each TCP connect attempt; also exposed as AuditConnectTimeout.
        /// </summary>
        private int auditTimeout = 5;
        /// <summary>
        /// True selects the HTTP proxy transport; refreshed from the UseHttp app setting on each
        /// AuditEvent call.
        /// </summary>
        private bool HttpCon = false;
        /// <summary>
        /// Last "data" value returned by the proxy. It is not updated for AuditEventNoAck, so
        /// HTTPConnection then returns whatever an earlier call left here, or null on first use.
        /// </summary>
        private String httpData = null;
        /// <summary>
        /// Base URL of the proxy; "/audit" and "/auditCheck" are appended to it.
        /// </summary>
        private String httpProxyUrl = null;


        /// <summary>
        /// Only stores the target and may start a helper process; no connection is opened until the
        /// first send.
        /// </summary>
        public AuditClient(string server, int port, int flags)
        {
            serverName = server;
            serverPort = port;

            // The digester executable is launched only when a server name is given and the file
            // exists under Common Program Files\V1. It runs hidden, and the constructor does not
            // wait for it.
            if (!String.IsNullOrEmpty(server))
            {
                System.Diagnostics.ProcessStartInfo pInf;
                String commonProgFiles = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
                String digesterFile = Path.Combine(commonProgFiles, @"V1\DbAuditDigester.exe");

                pInf = new System.Diagnostics.ProcessStartInfo();
                pInf.FileName = digesterFile;

                if (System.IO.File.Exists(pInf.FileName))
                {
                    pInf.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                    System.Diagnostics.Process.Start(pInf);
                }
            }

            serverConnection = null;
            auditFilter = null;
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Converts the record's strings back to typed values. A null EventTime becomes
        /// DateTime.MinValue and a null Action becomes 0 (Unknown). Unparseable text makes Convert
        /// throw, and this overload does not catch it.
        /// </summary>
        public bool AddEvent(AuditRecord newRecord)
        {
            return AddEvent(MessageType.AuditEvent, Convert.ToDateTime(newRecord.EventTime), newRecord.Component,
                newRecord.InternalUser, newRecord.ExternalUser, (ActionTypes)Convert.ToInt32(newRecord.Action),
                newRecord.Subaction, newRecord.RemoteID, newRecord.Environment, newRecord.Message, newRecord.DocGUID,
                newRecord.Payload);
        }

        /// <summary>
        /// Relies on node being the root element, because the owning XmlDocument is taken from
        /// ParentNode; the value is stored as text, so markup characters are escaped.
        /// </summary>
        private static void AddChild(XmlNode node, String name, String value)
        {
            XmlDocument doc = node.ParentNode as XmlDocument;
            XmlNode newnode = node.AppendChild(doc.CreateElement(name));
            newnode.InnerText = value;
        }

        /// <summary>
        /// The value is parsed as markup through InnerXml, so it must be a well-formed XML
        /// fragment; otherwise an XmlException is thrown and AddEvent returns false.
        /// </summary>
        private static void AddXmlChild(XmlNode node, String name, String value)
        {
            XmlDocument doc = node.ParentNode as XmlDocument;
            XmlNode newnode = node.AppendChild(doc.CreateElement(name));
            newnode.InnerXml = value;
        }


        //To avoid concurrency issues with creating the db and table, make sure db exists before creating sqlcommand object
        private void EnsureDatabaseExists()
        {
            // Must match the path computed in SaveMessage, or inserts would go to a database
            // without the table.
            String dbPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            dbPath = Path.Combine(Path.Combine(dbPath, "V1"), DBFileName);

            // Opening a SQLite connection to a missing file creates the file, and IF NOT EXISTS
            // keeps a second process that raced past this check from failing on CREATE TABLE.
            if (!File.Exists(dbPath))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(dbPath));
                SQLiteConnection dbconn = new SQLiteConnection("Data Source=" + dbPath + ";Version=3;");
                dbconn.Open();

                // SaveMessage fills every column except response, and it always writes failed as
                // 0.
                String q = "CREATE TABLE IF NOT EXISTS " +
                        "TEMPAUDIT(rowid integer primary key autoincrement, messageID integer, component nvarchar(20), " +
                        "action integer, subaction nvarchar(20), xml TEXT, failed int, response TEXT)";
                using (SQLiteCommand cmd = new SQLiteCommand(q, dbconn))
                {
                    cmd.ExecuteNonQuery();
                    dbconn.Close();
                    dbconn.Dispose();
                }
            }
        }

        /// <summary>
        /// Appends one line per SQLite log entry, prefixed with the entry assembly's name and the
        /// local time. Any failure to write the file is swallowed so logging never breaks saving.
        /// </summary>
        public void SQLiteLogEventHandler(object sender, LogEventArgs e)
        {
            if (String.IsNullOrEmpty(debugLogName))
            {
                return;
            }

            String clientName = Assembly.GetEntryAssembly().GetName().Name;

            try
            {
                File.AppendAllText(debugLogName,
                    String.Format("SQLiteLog({0}) {3} : {1}{2}",
                        clientName, e.Message, Environment.NewLine, DateTime.Now.ToString()));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Stores one serialized event in TEMPAUDIT. Each call opens and disposes its own
        /// connection. Any exception is logged through SQLiteLog and turned into false.
        /// </summary>
        private bool SaveMessage(MessageType messageID, String component, ActionTypes action, String subaction,
            String xml)
        {
            try
            {
                debugLogName = System.Environment.GetEnvironmentVariable("V1AuditLogName");
                if (!String.IsNullOrEmpty(debugLogName) && !addedLogHandler)
                {
                    // SQLiteLog.Log is static, so each AuditClient instance that saves with
                    // logging enabled adds its own handler to the same event.
                    SQLiteLog.Initialize();
                    SQLiteLog.Log += new SQLiteLogEventHandler(SQLiteLogEventHandler);
                    SQLiteLog.LogMessage("Added Log Handler");
                    addedLogHandler = true;
                }
                String dbPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                dbPath = Path.Combine(Path.Combine(dbPath, "V1"), DBFileName);

                SQLiteConnection dbconn = new SQLiteConnection("Data Source=" + dbPath + ";Version=3;");
                dbconn.Open();

                // Makes this connection wait up to 10000 ms for another writer's lock before
                // failing with a busy error.
                using (SQLiteCommand comm = new SQLiteCommand("pragma busy_timeout=10000", dbconn))
                {
                    comm.ExecuteNonQuery();
                }

                // Only format items {0} and {2} are used, so messageID and action are written as
                // integers while the three ? markers are bound positionally. For example,
                // AuditEvent (1) with View (6) gives VALUES(1, ?, 6, ?, ?, 0).
                String q = String.Format("INSERT INTO TEMPAUDIT(messageID, component, action, subaction, xml, failed) " +
                        "VALUES({0}, ?, {2}, ?, ?, 0)",
                    (int)messageID, component, (int)action, subaction);

                using (SQLiteCommand cmd = new SQLiteCommand(q, dbconn))
                {
                    SQLiteParameter paramxml = new SQLiteParameter();
                    paramxml.Value = xml;
                    SQLiteParameter paramcomponent = new SQLiteParameter();
                    paramcomponent.Value = component;
                    SQLiteParameter paramsubaction = new SQLiteParameter();
                    paramsubaction.Value = subaction;

                    // Parameters must be added in the order component, subaction, xml to match the
                    // unnamed ? markers left to right.
                    cmd.Parameters.Add(paramcomponent);
                    cmd.Parameters.Add(paramsubaction);
                    cmd.Parameters.Add(paramxml);

                    // A row count other than 1 is only logged; the method still returns true.
                    if (cmd.ExecuteNonQuery() != 1)
                    {
                        SQLiteLog.LogMessage("Failed to add row");
                    }
                    dbconn.Close();
                    dbconn.Dispose();
                }
                return true;
            }
            catch (Exception ex)
            {
                SQLiteLog.LogMessage(String.Format("Exception: {0}", ex.Message));
                return false;
            }
        }

        // add audit message to the database
        public bool AddEvent(MessageType messageID, DateTime eventTime, String component, String internalUser,
            String externalUser, ActionTypes action, String subAction,
            String remoteID, String environment, String message, String docGUID, String payload)
        {
            try
            {
                // A server name and port are required even though this method only writes to the
                // local database.
                if (String.IsNullOrEmpty(serverName) || serverPort == 0)
                {
                    return false;
                }

                // Create database file if it does not exist
                try
                {
                    // A failure to create the database file or table ends the call with false
                    // before any XML is built.
                    EnsureDatabaseExists();
                }
                catch (Exception)
                {
                    return false;
                }

                if (String.IsNullOrEmpty(externalUser))
                {
                    externalUser = Environment.UserDomainName + '\\' + Environment.UserName;
                }

                // The result has the form <audit><et>…</et><a>6</a>…</audit>. et and a are always
                // present, and each other child is omitted when its value is null or empty.
                XmlDocument doc = new XmlDocument();
                XmlNode mainNode = doc.AppendChild(doc.CreateElement("audit"));
                // Uses the current culture's default date format; AuditRecord later keeps this
                // string as EventTime.
                AddChild(mainNode, "et", eventTime.ToString());

                if (!String.IsNullOrEmpty(component))
                {
                    AddChild(mainNode, "c", component);
                }

                if (!String.IsNullOrEmpty(internalUser))
                {
                    AddChild(mainNode, "iu", internalUser);
                }

                if (!String.IsNullOrEmpty(externalUser))
                {
                    AddChild(mainNode, "eu", externalUser);
                }

                // The enum is stored as its number, so View becomes "6".
                AddChild(mainNode, "a", ((int)action).ToString());

                if (!String.IsNullOrEmpty(subAction))
                {
                    AddChild(mainNode, "sa", subAction);
                }

                if (!String.IsNullOrEmpty(remoteID))
                {
                    AddChild(mainNode, "ri", remoteID);
                }

                if (!String.IsNullOrEmpty(environment))
                {
                    AddChild(mainNode, "env", environment);
                }

                if (!String.IsNullOrEmpty(message))
                {
                    AddChild(mainNode, "msg", message);
                }

                if (!String.IsNullOrEmpty(docGUID))
                {
                    AddChild(mainNode, "guid", docGUID);
                }

                if (!String.IsNullOrEmpty(payload))
                {
                    // The payload goes in as markup under <xml>, and AuditRecord returns it as
                    // markup again from the element with that name.
                    AddXmlChild(mainNode, "xml", payload);
                }

                // doc.InnerXml carries no XML declaration because none was added.
                return SaveMessage(messageID, component, action, subAction, doc.InnerXml);
            }
            catch (Exception e)
            {
                Console.WriteLine("AddEvent: Exeception");
                Console.WriteLine(e.Message);
                return false;
            }
        }

        // which client audit events are being recorded is driven server-side.
        public bool AuditEvent(String component, MessageType messageID, AuditClient.ActionTypes action,
            String subAction, String xml, out String response)
        {
            // Settings are reread on every call, so edits to the config file take effect without
            // restarting the process.
            ConfigurationManager.RefreshSection("appSettings");
            isselfsigned = Convert.ToBoolean(ConfigurationManager.AppSettings["isselfsigned"]);
            HttpCon = Convert.ToBoolean(ConfigurationManager.AppSettings["UseHttp"]);
            httpProxyUrl = ConfigurationManager.AppSettings["HttpProxyServer"];
            // Clears the flag of the transport not in use, so a connection state left from the
            // other mode is not trusted.
            if (HttpCon)
                isConnected = false;
            else isConnectedHttp = false;
            response = null;
            try
            {
                if (String.IsNullOrEmpty(serverName) || serverPort == 0)
                {
                    return false;
                }

                // This reduces to "not connected or HTTP". In HTTP mode every event first posts to
                // /auditCheck, while in TCP mode the check runs only when no connection is marked
                // open.
                if ((!isConnected && !HttpCon) || HttpCon)
                {
                    if (!checkConnection()) return false;
                }

                // If fetching fails, the filter stays null, this event is sent unfiltered, and the
                // fetch is retried on the next call. A malformed filter reply throws and makes
                // this call return false.
                if (auditFilter == null)
                {
                    // get server rules for deciding which audits to collect
                    GetAuditFilter();
                }

                // Only send messages that the audit server wants to record
                if (auditFilter != null && !auditFilter.IsAllowed(component, (int)action, subAction))
                {
                    // The text returned when the filter blocks an event; no message is sent.
                    response = "Not allowed by the audit filter";
                    return false;
                }

                // On success, response holds the server's reply, which for AuditEvent is the
                // numeric row id.
                return SendMessage(
                    messageID, xml, out response);
            }
            catch (Exception e)
            {
                Console.WriteLine("AddEvent: Exeception");
                Console.WriteLine(e.Message);
                return false;
            }
        }

        /// <summary>
        /// Same as the overload above, but the server's reply is discarded.
        /// </summary>
        public bool AuditEvent(String component, MessageType messageID, AuditClient.ActionTypes action,
            String subAction, String xml)
        {
            String response;
            return AuditEvent(component, messageID, action, subAction, xml, out response);
        }
        /// <summary>
        /// Shape of the proxy's JSON reply; only data is read.
        /// </summary>
        public class HttpObject
        {
            public bool success { get; set; }

            public String data { get; set; }
        }
        /// <summary>
        /// Serialized as {"i":id,"l":length,"d":text}, giving the message type, the byte length and
        /// the message text.
        /// </summary>
        public class CreateHttpObject
        {
            public int i { get; set; }

            public int l { get; set; }

            public String d { get; set; }
            public CreateHttpObject(int id, int len, String data)
            {
                i = id;
                l = len;
                d = data;
            }
        }

        /// <summary>
        /// data is a public field, which Json.NET serializes together with the properties, so the
        /// body carries the frame plus the target server and port.
        /// </summary>
        public class FinalObject
        {

            public CreateHttpObject data;

            public String server { get; set; }

            public int port { get; set; }

            public FinalObject(CreateHttpObject data, String server, int port)
            {
                this.data = data;
                this.server = server;
                this.port = port;
            }
        }


        /// <summary>
        /// Body posted to /auditCheck to ask whether the proxy can reach the given server and port.
        /// </summary>
        public class CheckObject
        {
            public String server { get; set; }

            public int port { get; set; }

            public CheckObject(String server, int port)
            {
                this.server = server;
                this.port = port;
            }
        }
        /// <summary>
        /// The numeric values are what goes on the wire in &lt;a&gt;, in the TEMPAUDIT action
        /// column and into the filter check, so existing numbers must not change.
        /// </summary>
        public enum ActionTypes
        {
            Create = 1,
            Delete = 2,
            Enter = 3,
            Leave = 4,
            Export = 5,
            View = 6,
            Modify = 7,
            ConfigChange = 8,
            BulkOperation = 9,

            LogStart = 101,
            LogStop = 102,
            LogInfo = 103,
            LogError = 104,

            ScanScanned = 1001,

            CapOCR = 2001,
            CapReprocess = 2002,
            CapAccept = 2003,
            CapCheck = 2004,
            CapOnHold = 2005,
            CapReinstate = 2006,
            CapAnalysis = 2007,

            AuthAccept = 3001,
            AuthAcceptWC = 3002,
            AuthQuery = 3003,
            AuthReject = 3004,
            AuthChangeRoute = 3005,
            AuthCancel = 3006,
            ArchFailedEntry = 4001,
            Unknown = 0
        }

        private bool SendMessage(MessageType messageID, String message)
        {
            // Strings are sent as UTF-8 bytes, and the reply is discarded in this overload.
            return SendMessage(messageID, Encoding.UTF8.GetBytes(message));
        }

        private bool SendMessage(MessageType messageID, String message, out String response)
        {
            return SendMessage(messageID, Encoding.UTF8.GetBytes(message), out response);
        }

        private bool SendMessage(MessageType messageID, byte[] message)
        {
            String response;
            return SendMessage(messageID, message, out response);
        }

        /// <summary>
        /// Core send for both transports. It returns false when no connection is marked open, when
        /// an AuditEvent reply is not an integer, or on any exception.
        /// </summary>
        private bool SendMessage(MessageType messageID, byte[] message, out String response)
        {
            response = null;
            // The return value is ignored; the flags it sets are tested instead.
            ConnectIfNeeded();
            if (!isConnected && !isConnectedHttp)
            {
                return false;
            }

            try
            {
                // This is a byte count, not a character count; for example, "é" counts as 2.
                int messageLen = message.Length;
                if (HttpCon)
                {
                    // Clears the TCP flag so a later switch back to TCP reconnects.
                    isConnected = false;
                    response = HTTPConnection(messageID, messageLen, message);
                    int auditID;
                    // Over HTTP, an AuditEvent succeeds only when the proxy's data field parses as
                    // an integer row id.
                    if (messageID == MessageType.AuditEvent && !Int32.TryParse(response, out auditID))
                    {
                        return false;
                    }
                }
                else
                {
                    isConnectedHttp = false;
                    NetworkStream stream;
                    BinaryReader reader;
                    BinaryWriter writer;

                    try
                    {
                        // Failing to get the stream drops the socket and clears isConnected, so
                        // the next call reconnects from scratch.
                        stream = this.serverConnection.GetStream();
                        reader = new BinaryReader(stream);
                        writer = new BinaryWriter(stream);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("SendMessage: Exception: " + ex.Message);
                        serverConnection.Close();
                        serverConnection = null;
                        isConnected = false;
                        return false;
                    }

                    /// send message
                    writer.Write((int)messageID);
                    // A frame is int32 type, int32 length, then the payload, and BinaryWriter
                    // writes the integers little-endian. For example, AuditEvent with a 10-byte
                    // body sends 01 00 00 00 0A 00 00 00 followed by the 10 bytes.
                    writer.Write(messageLen);
                    writer.Write(message);
                    // For AuditEventNoAck nothing is read back and response stays null.
                    if (messageID != MessageType.AuditEventNoAck)
                    {
                        // The reply uses the same framing; its type field is read only to advance
                        // the stream.
                        int msgID = reader.ReadInt32();
                        int len = reader.ReadInt32();
                        response = Encoding.UTF8.GetString(reader.ReadBytes(len));
                        if (messageID == MessageType.AuditEvent)
                        {
                            int auditID;

                            // An AuditEvent counts as stored only when the server answers with a
                            // numeric row id.
                            if (Int32.TryParse(response, out auditID))
                            {
                                Console.WriteLine("Added row " + auditID);
                            }
                            else
                            {
                                Console.WriteLine("Response: " + response);
                                return false;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // HTTP failures also reach this handler because HTTPConnection rethrows. Any
                // socket is closed and isConnected is cleared so the next send reconnects.
                Console.WriteLine("AddEvent: Exception: " + ex.Message);
                if (serverConnection != null)
                {
                    serverConnection.Close();
                    serverConnection = null;
                }
                isConnected = false;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true when either flag is already set, without testing the link; otherwise it
        /// tries to connect.
        /// </summary>
        private bool ConnectIfNeeded()
        {
            try
            {
                if (!isConnected && !isConnectedHttp)
                {
                    return checkConnection();
                }
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine("ConnectIfNeeded: Exception: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Affects only the wait for a TCP connect, not HTTP requests or reads.
        /// </summary>
        public int AuditConnectTimeout
        {
            get { return auditTimeout; }

            set { auditTimeout = value; }
        }


        /// <summary>
        /// Posts one frame as JSON to the proxy's /audit endpoint and returns the reply's data
        /// field. Any error is logged and rethrown.
        /// </summary>
        private String HTTPConnection(MessageType messageID, int messageLen, byte[] message)
        {
            HttpObject obj = new HttpObject();
            try
            {
                HttpWebRequest http = (HttpWebRequest)WebRequest.Create(httpProxyUrl + "/audit");

                if (HttpCon)
                {
                    // Allow self signed certificate
                    RemoteCertificateValidationCallback SignedCertificate = (sender, certificate, chain, policyErrors) =>
                    {
                        return policyErrors == SslPolicyErrors.None ||
                            (isselfsigned && policyErrors == SslPolicyErrors.RemoteCertificateChainErrors);
                    };

                    // ServicePointManager settings are process-wide, so this callback and the
                    // protocol flags apply to every HttpWebRequest in the process.
                    System.Net.ServicePointManager.ServerCertificateValidationCallback = SignedCertificate;

                    try
                    {
                        // The |= operator adds TLS 1.1 and 1.2 to the protocols already enabled.
                        // If the runtime rejects the value, the error is logged and the request
                        // goes ahead.
                        System.Net.ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11;
                        System.Net.ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                    }
                    catch (Exception ex)
                    {

                        Console.WriteLine("Failed to add TLS 1.2 as security protocol: " + ex.Message);
                    }
                }

                http.ContentType = "application/json";
                http.Method = "POST";

                using (var streamWriter = new StreamWriter(http.GetRequestStream()))
                {
                    // The bytes are decoded back to text for JSON, while l still carries the UTF-8
                    // byte length.
                    CreateHttpObject httpObj = new CreateHttpObject((int)messageID, messageLen, Encoding.UTF8.GetString(message));
                    FinalObject finalObject = new FinalObject(httpObj, serverName, serverPort);
                    String json = Newtonsoft.Json.JsonConvert.SerializeObject(finalObject);
                    streamWriter.Write(json);
                    streamWriter.Flush();
                    streamWriter.Close();
                }

                // GetResponse throws a WebException for an error status, which reaches the rethrow
                // below.
                var httpResponse = (HttpWebResponse)http.GetResponse();
                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    String result = streamReader.ReadToEnd();
                    obj = JsonConvert.DeserializeObject<HttpObject>(result);
                }
                if (messageID != MessageType.AuditEventNoAck)
                {
                    httpData = obj.data;

                    if (messageID == MessageType.AuditEvent)
                    {
                        int auditID;

                        if (Int32.TryParse(httpData, out auditID))
                        {
                            Console.WriteLine("Http response: Added row " + auditID);
                        }
                        else
                        {
                            Console.WriteLine("Response: " + httpData);
                        }
                    }
                }
                // For AuditEventNoAck this is the value left by an earlier call.
                return httpData;

            }
            catch (Exception hex)
            {
                Console.WriteLine(string.Format("Http Server:" + hex.Message));
                throw;

            }
        }

        /// <summary>
        /// Establishes or checks the link and updates the connection flags. In HTTP mode the proxy
        /// is asked on every call; in TCP mode a socket is opened only when none is marked
        /// connected.
        /// </summary>
        private bool checkConnection()
        {
            try
            {
                if (HttpCon)
                {
                    try
                    {
                        bool connectstatus = false;
                        HttpWebRequest http = (HttpWebRequest)WebRequest.Create(httpProxyUrl + "/auditCheck");
                        // Allow self signed certificate
                        RemoteCertificateValidationCallback SignedCertificate = (sender, certificate, chain, policyErrors) =>
                        {
                            return policyErrors == SslPolicyErrors.None ||
                                (isselfsigned && policyErrors == SslPolicyErrors.RemoteCertificateChainErrors);
                        };

                        System.Net.ServicePointManager.ServerCertificateValidationCallback = SignedCertificate;

                        try
                        {
                            System.Net.ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11;
                            System.Net.ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("Failed to add TLS 1.2 as security protocol: " + ex.Message);
                        }

                        http.ContentType = "application/json";
                        http.Method = "POST";

                        using (var streamWriter = new StreamWriter(http.GetRequestStream()))
                        {
                            // The proxy is told the target server and port and answers with
                            // {"connected": true or false}.
                            CheckObject httpObj = new CheckObject(serverName, serverPort);
                            String json = Newtonsoft.Json.JsonConvert.SerializeObject(httpObj);
                            streamWriter.Write(json);
                            streamWriter.Flush();
                            streamWriter.Close();
                        }

                        var httpResponse = (HttpWebResponse)http.GetResponse();
                        using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                        {
                            string result = streamReader.ReadToEnd();
                            var jsonobj = JObject.Parse(result);
                            // A missing or non-boolean "connected" value throws, which is caught
                            // below and reported as not connected.
                            connectstatus = (bool)jsonobj["connected"];
                        }

                        if (connectstatus)
                        {
                            isConnectedHttp = true;
                            return true;
                        }
                        else
                        {
                            isConnectedHttp = false;
                            return false;
                        }
                    }
                    catch (Exception hex)
                    {
                        Console.WriteLine(string.Format("Could not connect to Http Server" + hex.Message));
                        isConnectedHttp = false;
                        return false;
                    }
                }
                else if (serverConnection == null || !isConnected)
                { // make connection
                    // Tries each resolved address in order and stops at the first that connects; a
                    // DNS failure raises the SocketException handled below.
                    IPHostEntry hostInfo = Dns.GetHostEntry(serverName);
                    foreach (IPAddress address in hostInfo.AddressList)
                    {
                        Console.WriteLine("checkConnection:Attempting connect on " + address.ToString());
                        IPEndPoint serverEndpoint = new IPEndPoint(address, serverPort);

                        try
                        {
                            // A new TcpClient is created for each address so its address family
                            // matches the endpoint.
                            serverConnection = new TcpClient(serverEndpoint.AddressFamily);
                            IAsyncResult connectAttempt = serverConnection.BeginConnect(serverEndpoint.Address, serverPort, null, null);
                            // The wait is bounded by auditTimeout seconds, but EndConnect then
                            // waits for the attempt to finish and throws if it failed; per-address
                            // failures are ignored.
                            connectAttempt.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(auditTimeout));
                            serverConnection.EndConnect(connectAttempt);

                            if (serverConnection.Connected)
                            {
                                Console.WriteLine(String.Format("Successfully Connected to Audit Server {0} port {1}",
                                    serverName, serverPort));
                                isConnected = true;
                                return true;
                            }
                        }
                        catch
                        {
                            // ignored
                        }
                    }
                }
                else if (isConnected)
                    return isConnected;

                // Reached when every address failed or the host resolved to no addresses.
                Console.WriteLine(String.Format("Could not connect to Audit Server {0} on port {1}", serverName,
                    serverPort));
                isConnected = false;

                return false;
            }
            catch (SocketException ex)
            {
                Console.WriteLine(ex.ToString());
                Console.WriteLine(String.Format("Could not connect to Audit Server {0} on port {1}", serverName,
                    serverPort));
                isConnected = false;
                isConnectedHttp = false;
                return false;
            }
            catch
            {
                // Any other exception returns true whenever a TcpClient object exists, whether or
                // not it connected.
                return serverConnection != null;
            }
        }

        /// <summary>
        /// Requests the server's filter rules with a fixed three-character body and builds
        /// auditFilter from the reply. A failed send leaves the filter unchanged, and a malformed
        /// reply throws InvalidOperationException, FormatException or IndexOutOfRangeException.
        /// </summary>
        public void GetAuditFilter()
        {
            String msg;
            if (SendMessage(MessageType.GetAuditFilters, "abc", out msg))
            {
                if (HttpCon)
                {
                    // Adds the trailing newline that the line-count check counts on. For example,
                    // "true|1\nC|1|9|a|z" becomes three elements after the split: the header, one
                    // row and a final empty element, which is 1 + 2.
                    msg += "\n";
                }

                // split lines
                String[] lines = msg.Split('\n');
                if (lines.Length == 0)
                    throw new System.InvalidOperationException("Cannot get audit filters");

                // first line is <default-is-allow>|<rule-count>
                String[] firstline = lines[0].Split('|');
                if (firstline.Length != 2)
                    throw new System.InvalidOperationException("First row of audit-filter invalid");
                // Boolean.Parse accepts "true" or "false" in any letter case and throws on
                // anything else.
                bool defaultIsAllow = Boolean.Parse(firstline[0]);
                int rowCount = Int32.Parse(firstline[1]);
                // Expects exactly the header, rowCount rows and one trailing element; any other
                // count rejects the whole reply.
                if (lines.Length != rowCount + 2)
                    throw new System.InvalidOperationException("Incorrect line-count in audit-filter");

                auditFilter = new AuditFilter(defaultIsAllow, rowCount);
                for (int i = 1; i <= rowCount; ++i)
                {
                    String[] rowData = lines[i].Split('|');
                    // assumes column definition <component>|<actionLow>|<actionHigh>|<subactionLow>|<subactionHigh>
                    auditFilter.AddRow(rowData[0], Int32.Parse(rowData[1]), Int32.Parse(rowData[2]), rowData[3],
                        rowData[4]);
                }

                Console.WriteLine("---- Filter ----\n" + auditFilter.ToString() + "----------\n");
            }
        }
    }
}
