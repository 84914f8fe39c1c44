/*
 * Sends one audit event from the command line, passing the component and message as an info-level
 * event and printing what AddEvent returns.
 */
using System;
using DbAuditDLL;
using DbAuditServer;

namespace QueueEvent
{
    // Queues one audit event: QueueEvent.exe <audit server> <port> <component> <message>
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.WriteLine("Usage: QueueEvent <audit server> <port> <component> <message>");
                return;
            }

            // Int32.Parse throws on a non-numeric port, and the using block disposes the client
            // once the single event is added.
            using (AuditClient client = new AuditClient(args[0], Int32.Parse(args[1]), 0))
            {
                Console.WriteLine(client.AddEvent(MessageType.AuditEvent, DateTime.Now, args[2], null, null,
                    AuditClient.ActionTypes.LogInfo, null, null, null, args[3], null, null));
            }
        }
    }
}
