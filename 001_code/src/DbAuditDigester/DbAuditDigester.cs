/*
 * Runs as a single-instance background process that drains a local SQLite queue of pending audit
 * events and forwards them to an audit server. Main holds a machine-wide named mutex, then calls
 * DoAuditDigest. DoAuditDigest asks a login server, whose host and port come from the registry,
 * for the audit server's port and name. It then applies command-line overrides, opens the database
 * and loops over ProcessEntries with a sleep between passes. ProcessEntries sends the oldest
 * unfailed rows one by one through the shared AuditClient, deleting each on success, marking it
 * failed when the server gives a response, and ending the pass when none comes back.
 */
using System;
using System.Data.SQLite;
using DbAuditDLL;
using DbAuditServer;
using System.Text;
using System.Data;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System.Net;
using System.Net.Sockets;
using System.IO;
using Newtonsoft.Json;
using System.Threading;
using System.Net.Configuration;
using System.Linq;

namespace DbAuditDigester
{
    class Program
    {
        static string DBFileName = "DbAudit.SQLite";
        /// <summary>
        /// Both values are set by FindAuditServerDetails, and AuditClient is constructed from them.
        /// </summary>
        static string AuditServerName = "";
        static int AuditServerPort = 0;
        /// <summary>
        /// null means the log path has not been looked up yet; an empty string means file logging
        /// is off.
        /// </summary>
        private static string logName = null;
        /// <summary>
        /// Created in DoAuditDigest, used by ProcessEntries, and recreated after repeated failed
        /// passes.
        /// </summary>
        private static AuditClient auditClient = null;


        /// <summary>
        /// Always writes to the console. The registry lookup for the log file path runs lazily. If
        /// the key or value is missing, or the value is not a string, logName stays null, so the
        /// lookup is repeated on the next call. An exception sets it to an empty string, which
        /// stops further lookups.
        /// </summary>
        private static void AddLogMessage(string msg)
        {
            Console.WriteLine(msg);

            if (logName == null)
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\ElviRa\\DbAuditDigester"))
                    {

                        if (key != null)
                        {
                            object obj = key.GetValue("logName");
                            if (obj != null)
                            {
                                logName = obj as string;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    logName = "";
                }
            }

            if (! string.IsNullOrEmpty(logName))
            {
                try
                {
                    // Errors while writing the file are swallowed, so a logging problem never
                    // interrupts processing.
                    System.IO.File.AppendAllText(logName, DateTime.Now.ToString() + " : " + msg + Environment.NewLine);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// The database path is CommonApplicationData\V1\DbAudit.SQLite. Nothing happens when the
        /// file already exists, so the schema of an existing file is not checked.
        /// </summary>
        private static void EnsureDatabaseExists()
        {
            string path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            path = System.IO.Path.Combine(path, "V1");
            string dbPath = System.IO.Path.Combine(path, DBFileName);
            if (!System.IO.File.Exists(dbPath))
            {
                // 	Creating database... 

                // create the directory path down to the file
                try
                {
                    // A failure here is only logged. The open below then fails, is logged and
                    // rethrown to the caller.
                    System.IO.Directory.CreateDirectory(path);
                }
                catch (Exception e)
                {
                    AddLogMessage("Failed to create database folder path: " + e.Message);
                }

                try
                {
                    // open the database, this will create it
                    SQLiteConnection conn = new SQLiteConnection(@"Data Source=" + dbPath + ";Version=3;");
                    // Opening a SQLite connection to a missing file creates that file.
                    conn.Open();

                    // Rows wait in TEMPAUDIT until they are sent. The failed flag and response
                    // column record rows that the server rejected.
                    string sql = "CREATE TABLE IF NOT EXISTS TEMPAUDIT(rowid integer primary key autoincrement, messageID integer, component nvarchar(20), action integer, subaction nvarchar(20), xml TEXT, failed int, response TEXT)";
                    using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                    {
                        cmd.ExecuteNonQuery();

                        conn.Close();
                        conn.Dispose();
                    }
                }
                catch (Exception e)
                {
                    AddLogMessage("Failed to connect to database: " + dbPath);
                    AddLogMessage(e.Message);
                    throw;
                }
            }
        }

        /// <summary>
        /// Frames a string as a 4-byte little-endian length that counts the terminator, then the
        /// UTF-8 bytes, then a zero byte. For example, "Live" is sent as length 5, the four
        /// letters, and 0. A null or empty string sends length 1 and a single 0.
        /// </summary>
        private static bool SendString(BinaryWriter writer, string s)
        {
            if (writer == null)
                return false;

            if (string.IsNullOrEmpty(s))
                s = "";

            byte[] buf = System.Text.Encoding.UTF8.GetBytes(s);

            int dataLen = buf.Length + 1;
            writer.Write(dataLen);
            writer.Write(buf);

            // and the terminating null byte
            writer.Write((byte)0);

            return true;
        }

        /// <summary>
        /// Resolves the host and tries each address in turn. Only an exception moves on to the next
        /// address; a protocol-level refusal on a connected address returns false straight away.
        /// The exchange is: send three ints, read a status, send three framed strings, read a
        /// second status, then read the port and a framed name into the static fields.
        /// </summary>
        private static bool FindAuditServerDetails(string loginServerName, int loginServerPort)
        {
            try
            {
                var dnsHost = Dns.GetHostEntry(loginServerName);

                foreach (var entry in dnsHost.AddressList)
                {
                    var endPoint = new IPEndPoint(entry, loginServerPort);

                    try
                    {
                        // A connection failure makes Connect throw, which the inner catch turns
                        // into a try on the next address.
                        var tcpClient = new TcpClient(entry.AddressFamily);
                        tcpClient.Connect(endPoint);

                        if (!tcpClient.Connected)
                            continue;  // try a different IP

                        NetworkStream netStream = tcpClient.GetStream();
                        BinaryReader reader = new BinaryReader(netStream);
                        BinaryWriter writer = new BinaryWriter(netStream);

                        // we want the login server's "server details" (command id 6683)
                        writer.Write(6683);
                        writer.Write(0); // no login ID 
                        writer.Write(0); // no AccountID

                        // A nonzero status means the request was refused.
                        int result = reader.ReadInt32();
                        if (result != 0)
                        {
                            netStream.Close();
                            tcpClient.Close();
                            return false;
                        }

                        // now we need to send: environment id, server name, name = DbAudit

                        if (SendString(writer, "Live") == false)
                        {
                            netStream.Close();
                            tcpClient.Close();
                            return false;
                        }

                        if (SendString(writer, "DbAudit") == false)
                        {
                            netStream.Close();
                            tcpClient.Close();
                            return false;
                        }

                        if (SendString(writer, "Default") == false)
                        {
                            netStream.Close();
                            tcpClient.Close();
                            return false;
                        }

                        result = reader.ReadInt32();

                        if (result == 0)
                        {
                            // The reply's port and name are stored even before it is known whether
                            // the name is empty.
                            AuditServerPort = reader.ReadInt32();

                            // The length counts the trailing zero byte, so one byte is dropped
                            // when decoding. For example, a dataLen of 8 decodes 7 bytes.
                            int dataLen = reader.ReadInt32();
                            if (dataLen > 0)
                                AuditServerName = System.Text.Encoding.UTF8.GetString(reader.ReadBytes(dataLen), 0, dataLen - 1);
                            else
                                AuditServerName = "";

                            netStream.Close();
                            tcpClient.Close();

                            // Success depends only on a non-empty name; the port value is not
                            // checked.
                            return (!string.IsNullOrEmpty(AuditServerName));
                        }

                        // Failed to get the audit server details
                        netStream.Close();
                        tcpClient.Close();
                        return false;
                    }
                    catch
                    {
                        // try the next entry
                    }
                }
                    
            }
            catch 
            {
            }

            // fail silently, if we can't talk to the server, just don't try and link in Audit information
            return false;
        }

        /// <summary>
        /// Reads the login server's host and port from the registry. An empty name, or a port that
        /// is zero or unparsable, returns false without any network traffic.
        /// </summary>
        private static bool GetAuditServerDetails()
        {
            // First let's try connecting to the login server

            string serverName = Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\Software\\ElviRa\\DbLogin", "ServerName", "").ToString();
            string serverPort = Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\Software\\ElviRa\\DbLogin", "ServerPort", "0").ToString();

            int port;
            if (!Int32.TryParse(serverPort, out port))
                port = 0;

            if (string.IsNullOrEmpty(serverName) || (port == 0))
                return false;

            return FindAuditServerDetails(serverName, port);
        }

        /// <summary>
        /// Each iteration re-runs the same single-row query for the oldest row with failed = 0. A
        /// row that has just been deleted or marked failed therefore drops out, and the next one
        /// comes up. The return value is the number of rows handled, or a reduced count when the
        /// server cannot be reached.
        /// </summary>
        private static int ProcessEntries(SQLiteConnection conn)
        {
            int numEntriesProcessed = 0;

            string sql = "SELECT messageID, component, action, subaction, xml, rowid from TEMPAUDIT WHERE failed = 0 ORDER BY rowid LIMIT 1";
            int rowid = -1;
            AddLogMessage("In Process entries");
            using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
            {
                AddLogMessage("Created SQLCmd");
                try
                {
                    bool entryFound;
                    do
                    {
                        AddLogMessage("About to execute reader");
                        // A fresh reader is opened on each pass through the loop, because the
                        // previous one is closed before any write.
                        SQLiteDataReader reader = cmd.ExecuteReader();
                        entryFound = false;

                        if (reader.Read())
                        {
                            AddLogMessage("Found row");
                            entryFound = true;

                            int messageID = reader.GetInt32(0);
                            string component = reader.GetString(1);
                            int action = reader.GetInt32(2);

                            string subaction;
                            // A NULL subaction becomes an empty string; a NULL xml stays null and
                            // is passed on as null.
                            if (reader.IsDBNull(3))
                                subaction = "";
                            else
                                subaction = reader.GetString(3);

                            string xml;
                            if (reader.IsDBNull(4))
                                xml = null;
                            else
                                xml = reader.GetString(4);

                            string response = null;

                            rowid = reader.GetInt32(5);

                            // close the reader so we don't hold up the database
                            AddLogMessage("About to close reader");
                            // This happens before the network call and before the DELETE or UPDATE
                            // on the same connection, so no read cursor stays open during them.
                            reader.Close();

                            AddLogMessage("About to attempt to audit message for component " + component);

                            // The result and the out response decide the outcome: true deletes the
                            // row; false with a response marks it failed; false with a null
                            // response is treated as an unreachable server.
                            if (auditClient.AuditEvent(component, (MessageType)messageID, (AuditClient.ActionTypes)action, subaction, xml, out  response))
                            {
                                // remove from table
                                using (SQLiteCommand delCmd = new SQLiteCommand("DELETE FROM TEMPAUDIT WHERE rowid = ?", conn))
                                {
                                    SQLiteParameter id = new SQLiteParameter();
                                    id.Value = rowid;
                                    delCmd.Parameters.Add(id);
                                    delCmd.ExecuteNonQuery();
                                }
                                ++numEntriesProcessed;
                            }
                            else
                            {
                                AddLogMessage("Failed to audit message response="+response);

                                // We successfully contacted the service, so set the record as failed with the sql Response
                                if (response != null)
                                {
                                    // Rows marked failed keep the server's response text and are
                                    // never selected again by the failed = 0 query. After one such
                                    // row the pass ends.
                                    using (SQLiteCommand updateCmd = new SQLiteCommand("UPDATE TEMPAUDIT SET failed = 1, response = ? WHERE rowid = ?", conn))
                                    {
                                        SQLiteParameter errorResponse = new SQLiteParameter();
                                        errorResponse.Value = response;
                                        updateCmd.Parameters.Add(errorResponse);
                                        SQLiteParameter id = new SQLiteParameter();
                                        id.Value = rowid;
                                        updateCmd.Parameters.Add(id);
                                        updateCmd.ExecuteNonQuery();
                                    }

                                    ++numEntriesProcessed;

                                    AddLogMessage("Returning from process entries");
                                    return numEntriesProcessed;
                                }

                                // Otherwise we didn't connect, the audit server is probably down, so stop trying to audit these entries
                                // but try later on
                                entryFound = false;
                                // If this happens on the first row, the pass returns -1, which
                                // DoAuditDigest counts as an error. After earlier successes, the
                                // count is simply reduced by one.
                                --numEntriesProcessed;

                                AddLogMessage("Returning from process entries");
                                return numEntriesProcessed;
                            }
                        }

                    } while (entryFound);

                    // Reached only when the query finds no more rows.
                    return numEntriesProcessed;
                }
                catch (Exception e)
                {
                    // Any database or client exception is logged, and the count so far is
                    // returned.
                    AddLogMessage(e.Message);
                }
            }

            AddLogMessage("Returning from process entries");
            return numEntriesProcessed;
        }

        /// <summary>
        /// Returns 0 at once, without opening the database, when the audit server details cannot be
        /// found. The argument "sleep:N" sets the pause in seconds: "sleep:5" gives 5000 ms, while
        /// "sleep:abc" parses to 0, falls below 1000 and is reset to 10000. The argument "limit:N"
        /// caps consecutive idle passes, and text that cannot be parsed leaves it at 0.
        /// </summary>
        static int DoAuditDigest(string[] args)
        {
            int numEntriesProcessed;
            int sleepInterval = 10000;
            int loopForCount = 0;	// 0 means loop forever, otherwise it is the maximum number of idle passes before ending
            int loopCount = 0;
            int errorCount = 0;

            if (!GetAuditServerDetails())
            {
                return 0;
            }
            
            AddLogMessage("Talking to audit server on " + AuditServerName + "(" + AuditServerPort.ToString() + ")");

            // parse any overriden command line args
            for (int i = 0; i < args.Length; ++i)
            {
                if (args[i].StartsWith("sleep:"))
                {
                    if (Int32.TryParse(args[i].Substring(6), out sleepInterval))
                    {
                        sleepInterval = sleepInterval * 1000;
                    }
                    if (sleepInterval < 1000)
                        sleepInterval = 10000; // set back to default
                }

                if (args[i].StartsWith("limit:"))
                {
                    Int32.TryParse(args[i].Substring(6), out loopForCount);

                    if (loopForCount < 0)
                        loopForCount = 0; //  zero means loop forever
                }
            }

            // The client exists before the database is opened, and ProcessEntries reaches it
            // through the static field.
            auditClient = new AuditClient(AuditServerName, AuditServerPort, 0 /* password */);

            // ensure that the sqlite database exists
            EnsureDatabaseExists();

            // open the database
            string path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            SQLiteConnection conn = null;
            try
            {
                path = System.IO.Path.Combine(System.IO.Path.Combine(path, "V1"), DBFileName);
                conn = new SQLiteConnection(@"Data Source=" + path + ";Version=3;");
                // Any failure opening the database is logged and rethrown to Main.
                conn.Open();

                // set timeout to 10 seconds
                using (SQLiteCommand cmd = new SQLiteCommand("pragma busy_timeout=10000", conn))
                    cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                AddLogMessage("Failed to open database:" + path);
                AddLogMessage(ex.Message);
                throw;
            }

            // loopCount counts consecutive passes that handled no rows or returned a negative
            // count, and a productive pass resets it. For example, with limit:3 the loop ends
            // after three idle passes in a row.
            while (((loopCount < loopForCount) || (loopForCount == 0)))
            {
                numEntriesProcessed = ProcessEntries(conn);

                if (numEntriesProcessed == -1)
                {
                    errorCount++;
                    // The client is recreated on the fifth consecutive -1 pass. errorCount is not
                    // reset there, so each further -1 pass recreates it again.
                    if (errorCount > 4)
                    {
                        AddLogMessage("AuditClient failed too many times: recreating it");
                        auditClient.Dispose();
                        auditClient = new AuditClient(AuditServerName, AuditServerPort, 0 /* password */);
                    }
                }
                else
                    errorCount = 0;

                AddLogMessage(string.Format("{0} item(s) processed", numEntriesProcessed));

                if (numEntriesProcessed > 0)
                    loopCount = 0;
                else
                    ++loopCount;

                // The sleep follows every pass, including passes that handled rows.
                Thread.Sleep(sleepInterval);
            }

            AddLogMessage("AuditDigester ending, about to close database");

            // Reached only when a limit was set and the idle-pass count hit it.
            conn.Close();

            return 0;
        }

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // The mutex is named in the Global namespace, so it is shared across sessions. Any
            // exception in this block, including one from DoAuditDigest, is logged, and the digest
            // runs again only when "force" is the first argument.
            try
            {
                // use a system wide mutex to make sure only 1 instance of this program is running, otherwise we might end up with 10 instances hanging around and 
                //  killing performance
                using (System.Threading.Mutex mutex = new System.Threading.Mutex(false, @"Global\" + "05C254DC-B5B7-4657-8353-C9134A91289E"))
                {
                    // Grants the world SID full control so that processes under other accounts can
                    // also open and wait on the mutex.
                    System.Security.AccessControl.MutexAccessRule everyoneFullControl = new System.Security.AccessControl.MutexAccessRule(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid, null), System.Security.AccessControl.MutexRights.FullControl, System.Security.AccessControl.AccessControlType.Allow);

                    System.Security.AccessControl.MutexSecurity sec = new System.Security.AccessControl.MutexSecurity();
                    sec.AddAccessRule(everyoneFullControl);

                    mutex.SetAccessControl(sec);

                    // WaitOne(0) tests ownership without blocking. A false result means another
                    // process holds the mutex.
                    if (mutex.WaitOne(0, false) == false)
                    {
                        // this means another instance of AuditDigester is running already, so just leave

                        // bypass the mutex if explicitly asked to take the lock
                        AddLogMessage("Created new Mutex but appears to already exist");
                        // With "force" as the first argument, the digest runs even though another
                        // instance holds the mutex.
                        if ((args.Length > 0) && (args[0].Equals("force", StringComparison.InvariantCultureIgnoreCase)))
                        {
                            // just do the digest
                            DoAuditDigest(args);
                        }

                        return;
                    }

                    GC.Collect();

                    DoAuditDigest(args);

                    // release the mutex
                    mutex.ReleaseMutex();
                }
            }
            catch (Exception ex)
            {
                AddLogMessage(ex.ToString());

                // bypass the mutex if explicitly asked to take the lock
                if ((args.Length > 0) && (args[0].Equals("force", StringComparison.InvariantCultureIgnoreCase)))
                {
                    // just do the digest
                    DoAuditDigest(args);
                }

                return;
            }
        }
    }
}
