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
        private readonly int loginPort = FreePort();
        private readonly int auditPort = FreePort();
        private readonly int httpPort = FreePort();
        private Process stubs;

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

        private void StartStubs(string filterFile)
        {
            stubs = Mono("DbAuditStubs.exe", loginPort + " " + auditPort + " " + httpPort + " " + filterFile);
            Assert.StartsWith("Listening", stubs.StandardOutput.ReadLine());
        }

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
            AuditClient client = new AuditClient("localhost", 1, 0);
            Assert.True(AuditClientTests.Queue(client, "First", "one"));
            Assert.True(AuditClientTests.Queue(client, "Second", "two"));
            AuditClientTests.Rows("INSERT INTO TEMPAUDIT(messageID, component, action, xml, failed) VALUES(1, 'Broken', 103, '<audit><c>', 0)");
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void DigesterDeliversTheQueueAndMarksRefusedRows(bool useHttp)
        {
            QueueTwoAndABrokenRow();
            StartStubs("");
            string config = Path.Combine(Bin, "DbAuditDigester.exe.config");
            string settings = File.ReadAllText(config);
            string output;
            try
            {
                File.WriteAllText(config, settings
                    .Replace("\"UseHttp\" value=\"false\"", "\"UseHttp\" value=\"" + useHttp.ToString().ToLower() + "\"")
                    .Replace("http://localhost:7004", "http://localhost:" + httpPort));
                output = Digest(loginPort);
            }
            finally
            {
                File.WriteAllText(config, settings);
            }

            Assert.Equal(useHttp ? 2 : 0, output.Split('\n').Count(line => line.StartsWith("Http response: Added row")));
            Assert.Equal(2, output.Split('\n').Count(line => line.Contains("Added row")));
            string events = StubsOutput();
            Assert.Contains("component First, action 103, message one, from 127.0.0.1", events);
            Assert.Contains("component Second, action 103, message two, from 127.0.0.1", events);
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
                    reader.ReadBytes(12);
                    writer.Write(0);
                    for (int i = 0; i < 3; i++)
                    {
                        reader.ReadBytes(reader.ReadInt32());
                    }
                    writer.Write(0);
                    writer.Write(auditPort);
                    writer.Write(10);
                    writer.Write(Encoding.UTF8.GetBytes("localhost\0"));
                }
            });

            string output = Digest(((IPEndPoint)login.LocalEndpoint).Port);
            login.Stop();

            Assert.True(answer.IsCompleted);
            Assert.Contains("Could not connect to Audit Server localhost on port " + auditPort, output);
            Assert.Equal(new[] { "0", "0", "0" }, AuditClientTests.Rows("SELECT failed FROM TEMPAUDIT").Select(row => row[0]));
        }

        [Fact]
        public void AuditEventSendsOnlyWhatTheServerFilterAllows()
        {
            string filterFile = Path.GetTempFileName();
            File.WriteAllText(filterFile, "true|1\nDenied|-1|-1||\n");
            StartStubs(filterFile);
            string xml = "<audit><c>Allowed</c><a>103</a><msg>kept</msg></audit>";
            string response;

            Assert.False(new AuditClient("localhost", auditPort, 0).AuditEvent("Denied", MessageType.AuditEvent,
                AuditClient.ActionTypes.LogInfo, "", xml.Replace("Allowed", "Denied"), out response));
            Assert.Null(response);
            Assert.True(new AuditClient("localhost", auditPort, 0).AuditEvent("Allowed", MessageType.AuditEvent,
                AuditClient.ActionTypes.LogInfo, "", xml, out response));
            Assert.Equal("1", response);
            string events = StubsOutput();
            Assert.Contains("component Allowed", events);
            Assert.DoesNotContain("Denied", events);
            File.Delete(filterFile);
        }
    }
}
