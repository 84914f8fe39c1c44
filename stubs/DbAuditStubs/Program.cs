// Stand-in, not the real servers: the login server (DbLogin), the audit server and its HTTP proxy,
// which DbAuditDigester and AuditClient talk to and which this code does not hold.
// mono DbAuditStubs.exe <login port> <audit port> <http port> [filter file]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DbAuditServer;
using Newtonsoft.Json.Linq;

namespace DbAuditStubs
{
    class Program
    {
        private static int auditPort;
        private static string filter = "true|0\n";
        private static readonly List<AuditRecord> events = new List<AuditRecord>();

        static void Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("Usage: DbAuditStubs <login port> <audit port> <http port> [filter file]");
                return;
            }

            auditPort = Int32.Parse(args[1]);
            if (args.Length > 3)
            {
                filter = File.ReadAllText(args[3]);
            }

            Listen(Int32.Parse(args[0]), ServeLogin);
            Listen(auditPort, ServeAudit);
            HttpListener http = new HttpListener();
            http.Prefixes.Add("http://localhost:" + args[2] + "/");
            http.Start();
            Console.WriteLine("Listening: login {0}, audit {1}, http {2}", args[0], args[1], args[2]);

            while (true)
            {
                ServeHttp(http.GetContext());
            }
        }

        private static void Listen(int port, Action<BinaryReader, BinaryWriter, string> serve)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() =>
                    {
                        try
                        {
                            serve(new BinaryReader(client.GetStream()), new BinaryWriter(client.GetStream()),
                                ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString());
                        }
                        catch (IOException)
                        {
                            // the client closed the connection
                        }
                        client.Close();
                    }).Start();
                }
            }) { IsBackground = true }.Start();
        }

        // strings as DbAuditDigester's SendString writes them: length with the terminating null, bytes, null
        private static string ReadString(BinaryReader reader)
        {
            int dataLen = reader.ReadInt32();
            return Encoding.UTF8.GetString(reader.ReadBytes(dataLen), 0, dataLen - 1);
        }

        private static void ServeLogin(BinaryReader reader, BinaryWriter writer, string sender)
        {
            int command = reader.ReadInt32();
            reader.ReadInt32(); // login id
            reader.ReadInt32(); // account id
            writer.Write(command == 6683 ? 0 : 1);
            if (command != 6683)
            {
                return;
            }

            ReadString(reader); // environment
            string service = ReadString(reader);
            ReadString(reader); // server name
            if (service != "DbAudit")
            {
                writer.Write(1);
                return;
            }

            byte[] name = Encoding.UTF8.GetBytes("localhost\0");
            writer.Write(0);
            writer.Write(auditPort);
            writer.Write(name.Length);
            writer.Write(name);
        }

        private static void ServeAudit(BinaryReader reader, BinaryWriter writer, string sender)
        {
            while (true)
            {
                MessageType messageID = (MessageType)reader.ReadInt32();
                String response = Answer(messageID, reader.ReadBytes(reader.ReadInt32()), sender);
                if (messageID != MessageType.AuditEventNoAck)
                {
                    WriteMessage(writer, (int)messageID, response);
                }
            }
        }

        // messages as AuditClient's SendMessage writes them: type, length, UTF-8 bytes
        private static void WriteMessage(BinaryWriter writer, int messageID, string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            writer.Write(messageID);
            writer.Write(data.Length);
            writer.Write(data);
        }

        private static string Answer(MessageType messageID, byte[] message, string sender)
        {
            switch (messageID)
            {
                case MessageType.GetAuditFilters:
                    return filter;
                case MessageType.AuditEvent:
                case MessageType.AuditEventNoAck:
                case MessageType.AuditEventNewGUID:
                    try
                    {
                        AuditRecord record = new AuditRecord(message, messageID == MessageType.AuditEventNewGUID);
                        record.SetRemoteAddr(sender);
                        lock (events)
                        {
                            events.Add(record);
                            Console.WriteLine("Event {0}: component {1}, action {2}, message {3}, from {4}",
                                events.Count, record.Component, record.Action, record.Message, record.RemoteAddr);
                            return events.Count.ToString();
                        }
                    }
                    catch (Exception e)
                    {
                        return e.Message;
                    }
                default:
                    return "Unknown message type " + (int)messageID;
            }
        }

        private static void ServeHttp(HttpListenerContext context)
        {
            JObject request = JObject.Parse(new StreamReader(context.Request.InputStream).ReadToEnd());
            string server = (string)request["server"];
            int port = (int)request["port"];
            JObject reply = new JObject();
            try
            {
                using (TcpClient client = new TcpClient(server, port))
                {
                    reply["connected"] = true;
                    if (context.Request.Url.AbsolutePath == "/audit")
                    {
                        int messageID = (int)request["data"]["i"];
                        BinaryReader reader = new BinaryReader(client.GetStream());
                        WriteMessage(new BinaryWriter(client.GetStream()), messageID, (string)request["data"]["d"]);
                        string response = null;
                        if (messageID != (int)MessageType.AuditEventNoAck)
                        {
                            reader.ReadInt32();
                            response = Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()));
                            if (response.EndsWith("\n"))
                            {
                                response = response.Substring(0, response.Length - 1);
                            }
                        }
                        reply = new JObject(new JProperty("success", true), new JProperty("data", response));
                    }
                }
            }
            catch (Exception)
            {
                context.Response.StatusCode = 502;
                reply["connected"] = false;
            }

            byte[] body = Encoding.UTF8.GetBytes(reply.ToString());
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
