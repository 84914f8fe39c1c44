/*
 * Tests AuditClient's local SQLite queue and the in-memory AuditFilter, and holds helpers that
 * DigesterTests shares. DeleteQueue wipes the queue folder, Rows runs any SQL on the queue file
 * and returns each row as strings, and Queue adds one LogInfo event. AddEvent writes a TEMPAUDIT
 * row whose xml column AuditRecord parses back, so fields are checked by that round trip.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using DbAuditDLL;
using DbAuditServer;
using Xunit;

namespace DbAudit.Tests
{
    // The queue file is shared by every test that touches it: they run one at a time in the collection "queue".
    [Collection("queue")]
    public class AuditClientTests
    {
        /// <summary>
        /// The queue file, DbAudit.SQLite, lives in V1 under the machine-wide application data
        /// folder.
        /// </summary>
        private static readonly string QueueFolder =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "V1");

        internal static void DeleteQueue()
        {
            if (Directory.Exists(QueueFolder))
            {
                Directory.Delete(QueueFolder, true);
            }
        }

        /// <summary>
        /// ExecuteReader also runs statements that return no rows, so callers use this helper for
        /// INSERTs too and get an empty list back.
        /// </summary>
        internal static List<string[]> Rows(string sql)
        {
            List<string[]> rows = new List<string[]>();
            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + Path.Combine(QueueFolder, "DbAudit.SQLite") + ";Version=3;"))
            {
                conn.Open();
                using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string[] row = new string[reader.FieldCount];
                        for (int i = 0; i < row.Length; i++)
                        {
                            row[i] = Convert.ToString(reader.GetValue(i));
                        }
                        rows.Add(row);
                    }
                }
            }
            return rows;
        }

        internal static bool Queue(AuditClient client, string component, string message)
        {
            return client.AddEvent(MessageType.AuditEvent, DateTime.Now, component, null, null,
                AuditClient.ActionTypes.LogInfo, null, null, null, message, null, null);
        }

        [Fact]
        public void AddEventQueuesXmlThatAuditRecordReads()
        {
            DeleteQueue();
            DateTime eventTime = new DateTime(2026, 1, 2, 3, 4, 5);
            // Nothing listens on 7002; the test only reads back the row that AddEvent queued.
            AuditClient client = new AuditClient("localhost", 7002, 0);

            Assert.True(client.AddEvent(MessageType.AuditEventNewGUID, eventTime, "Comp", "inner", @"DOM\outer",
                AuditClient.ActionTypes.Export, "sub", "remote", null, "hello", null, "<p><q>1</q></p>"));

            string[] row = Assert.Single(Rows("SELECT messageID, component, action, subaction, failed, xml FROM TEMPAUDIT"));
            // The type is stored as 3 (AuditEventNewGUID) and Export as action 5, and failed
            // starts at 0.
            Assert.Equal(new[] { "3", "Comp", "5", "sub", "0" }, new[] { row[0], row[1], row[2], row[3], row[4] });
            AuditRecord record = new AuditRecord(row[5]);
            Assert.Equal(eventTime.ToString(), record.EventTime);
            Assert.Equal(new[] { "Comp", "inner", @"DOM\outer", "5", "sub", "remote", "hello" },
                new[] { record.Component, record.InternalUser, record.ExternalUser, record.Action, record.Subaction, record.RemoteID, record.Message });
            // Without an environment argument the queued XML carries Live.
            Assert.Equal("Live", record.Environment);
            Assert.Equal("<p><q>1</q></p>", record.Payload);
            // Read with the default constructor the queued record has no GUID; read with the
            // second argument true it yields one that parses.
            Assert.Null(record.DocGUID);
            Assert.True(Guid.TryParse(new AuditRecord(row[5], true).DocGUID, out _));
        }

        [Fact]
        public void AddEventOfARecordQueuesItsFields()
        {
            DeleteQueue();
            string guid = Guid.NewGuid().ToString();
            AuditRecord sent = new AuditRecord("<audit><et>" + DateTime.Now + "</et><c>Comp</c><a>7</a><env>Test</env><msg>m</msg><guid>"
                + guid + "</guid><xml><p>2</p></xml></audit>");

            Assert.True(new AuditClient("localhost", 7002, 0).AddEvent(sent));

            string[] row = Assert.Single(Rows("SELECT messageID, xml FROM TEMPAUDIT"));
            // Queuing a whole record stores it as AuditEvent (1), and its own GUID, environment
            // and payload survive the round trip.
            Assert.Equal("1", row[0]);
            AuditRecord queued = new AuditRecord(row[1], true);
            Assert.Equal(new[] { sent.EventTime, "Comp", "7", "Test", "m", guid, "<p>2</p>" },
                new[] { queued.EventTime, queued.Component, queued.Action, queued.Environment, queued.Message, queued.DocGUID, queued.Payload });
        }

        [Fact]
        public void AddEventWithoutServerQueuesNothing()
        {
            DeleteQueue();
            // An empty server name or a zero port makes AddEvent return false, and no queue folder
            // is created.
            Assert.False(Queue(new AuditClient("", 7002, 0), "Comp", "m"));
            Assert.False(Queue(new AuditClient("localhost", 0, 0), "Comp", "m"));
            Assert.False(Directory.Exists(QueueFolder));
        }

        [Fact]
        public void AuditFilterAppliesItsRowsAgainstTheDefault()
        {
            // A default of false means each matching row allows. Components match in any case and
            // an empty one matches all. -1 to -1 covers every action, other action bounds are
            // inclusive, and the last two fields bound the third argument, so c falls between b
            // and d but e does not.
            AuditFilter deny = new AuditFilter(false, 3);
            deny.AddRow("Comp", -1, -1, "", "");
            deny.AddRow("", 100, 199, "", "");
            deny.AddRow("Other", 5, 5, "b", "d");
            Assert.True(deny.IsAllowed("COMP", 1, "x"));
            Assert.True(deny.IsAllowed("Any", 150, "x"));
            Assert.False(deny.IsAllowed("Any", 200, "x"));
            Assert.True(deny.IsAllowed("Other", 5, "c"));
            Assert.False(deny.IsAllowed("Other", 5, "e"));
            Assert.False(deny.IsAllowed("Other", 6, "c"));

            // With a default of true a matching row denies. Lower bound Exact with an empty upper
            // bound matches exact but not Other, and another component never matches.
            AuditFilter allow = new AuditFilter(true, 1);
            allow.AddRow("Comp", 1, 9, "Exact", "");
            Assert.False(allow.IsAllowed("Comp", 3, "exact"));
            Assert.True(allow.IsAllowed("Comp", 3, "Other"));
            Assert.True(allow.IsAllowed("Else", 3, "Exact"));
            // ToString gives the default and the count passed in, then one line per row as
            // component|from|to|low|high, the same text the filter files in DigesterTests hold.
            Assert.Equal("true|1\nComp|1|9|Exact|\n", allow.ToString());
        }
    }
}
