/*
 * Defines the integer codes sent as the first int32 of each TCP frame and as "i" in HTTP JSON,
 * plus a status code enum. It also adds constant aliases for the TLS protocol enum members.
 */
namespace DbAuditServer
{
    public enum MessageType
    {
        PING = 0,
        AuditEvent = 1,
        /// <summary>
        /// The sender writes this frame and reads no reply.
        /// </summary>
        AuditEventNoAck = 2,
        AuditEventNewGUID = 3,
        /// <summary>
        /// The reply is the pipe-separated filter text parsed by AuditClient.GetAuditFilter.
        /// </summary>
        GetAuditFilters = 4,
        NewGUID = 5,
        UploadArchiveTableInfo = 6,
        GetAuditEvents = 7,
        UploadCaptureProfileInfo = 8,
        Invalid = -1
    };

    public enum MessageStatus
    {
        OK = 0,
        Error = 1,
        XmlError = 2,
    };
}

// Adding these extensions as the now-default HttpWebRequest class doesn't support .NET 4.0 yet
namespace System.Net
{
    /// <summary>
    /// Each constant equals the framework enum member of the same name.
    /// </summary>
    public static class SecurityProtocolTypeExtensions
    {
        public const SecurityProtocolType Tls12 = SecurityProtocolType.Tls12;
        public const SecurityProtocolType Tls11 = SecurityProtocolType.Tls11;
        public const SecurityProtocolType SystemDefault = SecurityProtocolType.SystemDefault;
    }
}

namespace System.Security.Authentication
{
    public static class SslProtocolsExtensions
    {
        public const SslProtocols Tls12 = SslProtocols.Tls12;
        public const SslProtocols Tls11 = SslProtocols.Tls11;
    }
}
