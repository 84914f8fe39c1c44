using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using DbAuditDLL;
using DbAuditServer;
using Microsoft.Win32;
using Xunit;

namespace DbAudit.Tests
{
    // Runs DbAuditDigester.exe and the stand-ins (stubs/DbAuditStubs) under mono, on free loopback ports.
    [Collection("queue")]
    public class DigesterTests : IDisposable
    {
        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own three ports.
        /// </summary>
        private readonly int loginPort = FreePort();
        private readonly int auditPort = FreePort();
        private readonly int httpPort = FreePort();
        private Process stubs;

        /// <summary>
        /// Binding port 0 lets the system pick a free port; the listener stops at once so a child
        /// process can bind that port.
        /// </summary>
        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static Process Mono(string exe, string args)
        {
            return Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, exe) + "\" " + args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = Bin
            });
        }

        /// <summary>
        /// Reading the Listening line blocks until the stubs have opened all three listeners, so
        /// nothing connects before they are up.
        /// </summary>
        private void StartStubs(string filterFile)
        {
            stubs = Mono("DbAuditStubs.exe", loginPort + " " + auditPort + " " + httpPort + " " + filterFile);
            Assert.StartsWith("Listening", stubs.StandardOutput.ReadLine());
        }

        /// <summary>
        /// Killing the stubs ends their output, so ReadToEnd returns every Event line printed
        /// before.
        /// </summary>
        private string StubsOutput()
        {
            stubs.Kill();
            return stubs.StandardOutput.ReadToEnd();
        }

        public void Dispose()
        {
            if (stubs != null && !stubs.HasExited)
            {
                stubs.Kill();
            }
        }

        /// <summary>
        /// The digester finds the login server through these registry values, and the run must end
        /// within a minute.
        /// </summary>
        private static string Digest(int loginPort)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\ElviRa\DbLogin"))
            {
                key.SetValue("ServerName", "localhost");
                key.SetValue("ServerPort", loginPort.ToString());
                key.Flush();
            }
            Process digester = Mono("DbAuditDigester.exe", "force sleep:1 limit:1");
            string output = digester.StandardOutput.ReadToEnd();
            Assert.True(digester.WaitForExit(60000));
            return output;
        }

        private static void QueueTwoAndABrokenRow()
        {
            AuditClientTests.DeleteQueue();
            // Port 1 only has to be nonzero for AddEvent to queue. The third row is inserted by
            // hand with XML that is never closed.
            AuditClient client = new AuditClient("localhost", 1, 0);
            Assert.True(AuditClientTests.Queue(client, "First", "one"));
            Assert.True(AuditClientTests.Queue(client, "Second", "two"));
            AuditClientTests.Rows("INSERT INTO TEMPAUDIT(messageID, component, action, xml, failed) VALUES(1, 'Broken', 103, '<audit><c>', 0)");
        }

        /// <summary>
        /// Only the UseHttp value and the proxy URL in the config are rewritten, and the finally
        /// restores the file even when the run fails.
        /// </summary>
        private string DigestWith(bool useHttp, int proxyPort)
        {
            string config = Path.Combine(Bin, "DbAuditDigester.exe.config");
            string settings = File.ReadAllText(config);
            try
            {
                File.WriteAllText(config, settings
                    .Replace("\"UseHttp\" value=\"false\"", "\"UseHttp\" value=\"" + useHttp.ToString().ToLower() + "\"")
                    .Replace("http://localhost:7004", "http://localhost:" + proxyPort));
                return Digest(loginPort);
            }
            finally
            {
                File.WriteAllText(config, settings);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void DigesterDeliversTheQueueAndMarksRefusedRows(bool useHttp)
        {
            QueueTwoAndABrokenRow();
            StartStubs("");
            string output = DigestWith(useHttp, httpPort);

            // Only the HTTP path prints Http response lines, but both paths print Added row once
            // per delivered event.
            Assert.Equal(useHttp ? 2 : 0, output.Split('\n').Count(line => line.StartsWith("Http response: Added row")));
            Assert.Equal(2, output.Split('\n').Count(line => line.Contains("Added row")));
            string events = StubsOutput();
            Assert.Contains("component First, action 103, message one, from 127.0.0.1", events);
            Assert.Contains("component Second, action 103, message two, from 127.0.0.1", events);
            // The two good rows leave the table. The unparsable one stays, with failed 1 and the
            // parser's error as its response.
            string[] row = Assert.Single(AuditClientTests.Rows("SELECT component, failed, response FROM TEMPAUDIT"));
            Assert.Equal(new[] { "Broken", "1" }, new[] { row[0], row[1] });
            Assert.Contains("not closed", row[2]);
        }

        [Fact]
        public void RowsStayWhileTheAuditServerIsDown()
        {
            QueueTwoAndABrokenRow();
            TcpListener login = new TcpListener(IPAddress.Loopback, 0);
            login.Start();
            Task answer = Task.Run(() =>
            {
                // the login server's answer to command 6683: an audit server port where nothing listens
                using (TcpClient client = login.AcceptTcpClient())
                {
                    BinaryReader reader = new BinaryReader(client.GetStream());
                    BinaryWriter writer = new BinaryWriter(client.GetStream());
                    // The 12 bytes are the command, login id and account id as three Int32s. Three
                    // length-prefixed strings follow.
                    reader.ReadBytes(12);
                    writer.Write(0);
                    for (int i = 0; i < 3; i++)
                    {
                        reader.ReadBytes(reader.ReadInt32());
                    }
                    writer.Write(0);
                    writer.Write(auditPort);
                    // 10 is the byte length of localhost with its terminating null.
                    writer.Write(10);
                    writer.Write(Encoding.UTF8.GetBytes("localhost\0"));
                }
            });

            string output = Digest(((IPEndPoint)login.LocalEndpoint).Port);
            login.Stop();

            Assert.True(answer.IsCompleted);
            Assert.Contains("Could not connect to Audit Server localhost on port " + auditPort, output);
            // With the audit server unreachable no row is deleted or marked failed, the broken one
            // included.
            Assert.Equal(new[] { "0", "0", "0" }, AuditClientTests.Rows("SELECT failed FROM TEMPAUDIT").Select(row => row[0]));
        }

        [Fact]
        public void RowsStayWhenTheHttpProxyFailsAfterADeliveredRow()
        {
            QueueTwoAndABrokenRow();
            StartStubs("");
            int proxyPort = FreePort();
            HttpListener proxy = new HttpListener();
            proxy.Prefixes.Add("http://localhost:" + proxyPort + "/");
            proxy.Start();
            Task.Run(() =>
            {
                // a proxy whose audit server answers the filter and one event, then fails
                string[] answers = { "true|0", "1" };
                int posts = 0;
                while (proxy.IsListening)
                {
                    HttpListenerContext context = proxy.GetContext();
                    string reply = "{\"connected\":true}";
                    if (context.Request.Url.AbsolutePath == "/audit")
                    {
                        // The first POST to /audit gets the filter answer and the second gets the
                        // event count. Every later one gets 502, while other paths just report
                        // connected.
                        if (posts < answers.Length)
                        {
                            reply = "{\"success\":true,\"data\":\"" + answers[posts++] + "\"}";
                        }
                        else
                        {
                            context.Response.StatusCode = 502;
                        }
                    }
                    byte[] body = Encoding.UTF8.GetBytes(reply);
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });

            string output = DigestWith(true, proxyPort);
            proxy.Stop();

            // First is delivered and removed. The failure ends the run, so Second and even Broken
            // stay with failed 0.
            Assert.Contains("(502) Bad Gateway", output);
            Assert.Equal(new[] { "Second|0", "Broken|0" },
                AuditClientTests.Rows("SELECT component, failed FROM TEMPAUDIT").Select(row => row[0] + "|" + row[1]));
        }

        [Fact]
        public void AuditEventFiltersEveryEventAndReconnectsAfterADrop()
        {
            string filterFile = Path.GetTempFileName();
            // Default true with one row for component Denied over every action denies only that
            // component.
            File.WriteAllText(filterFile, "true|1\nDenied|-1|-1||\n");
            StartStubs(filterFile);
            string xml = "<audit><c>Allowed</c><a>103</a><msg>kept</msg></audit>";
            string response;
            AuditClient client = new AuditClient("localhost", auditPort, 0);

            Assert.True(client.AuditEvent("Allowed", MessageType.AuditEvent, AuditClient.ActionTypes.LogInfo, "", xml, out response));
            // The stub answers each stored event with its running count, so the first event gets
            // 1.
            Assert.Equal("1", response);
            Assert.False(client.AuditEvent("Denied", MessageType.AuditEvent,
                AuditClient.ActionTypes.LogInfo, "", xml.Replace("Allowed", "Denied"), out response));
            // A denied event never reaches the server, so the stub output holds no Denied line.
            Assert.Equal("Not allowed by the audit filter", response);
            string events = StubsOutput();
            Assert.Contains("component Allowed", events);
            Assert.DoesNotContain("Denied", events);

            // the audit server restarts: the send on the dropped connection fails, the next one reconnects
            StartStubs(filterFile);
            Assert.False(client.AuditEvent("Allowed", MessageType.AuditEvent, AuditClient.ActionTypes.LogInfo, "", xml));
            Assert.True(client.AuditEvent("Allowed", MessageType.AuditEvent, AuditClient.ActionTypes.LogInfo, "", xml, out response));
            // The new stub process counts from zero again, so the reconnected send also gets 1.
            Assert.Equal("1", response);
            File.Delete(filterFile);
        }
    }
}
