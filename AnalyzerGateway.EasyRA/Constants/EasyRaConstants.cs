/*
 * Defaults and allowed bounds for server polling, notification polling, result idle timeout and
 * handshake waits, plus order status strings and the ASTM terminator text.
 */
namespace AnalyzerGateway.EasyRA.Constants
{
    public static class EasyRaConstants
    {
        public const string DEFAULT_SERVER_BASE_URL = "http://203.0.113.10:2233";
        public const string DEFAULT_ADAPTER_HOST = "203.0.113.10";
        public const int DEFAULT_ADAPTER_PORT = 5067;
        public const int DEFAULT_POLLING_INTERVAL_SECONDS = 30;
        /// <summary>
        /// Milliseconds, so 30000 is a 30-second timeout.
        /// </summary>
        public const int DEFAULT_CONNECTION_TIMEOUT_MS = 30000;
        public const int MAX_DATABASE_RECORDS = 100;
        /// <summary>
        /// Polling intervals are limited to 5 through 300 seconds, and the default of 30 sits
        /// inside that range.
        /// </summary>
        public const int MIN_POLLING_INTERVAL_SECONDS = 5;
        public const int MAX_POLLING_INTERVAL_SECONDS = 300;
        public const bool DEFAULT_NOTIFICATIONS_ENABLED = true;
        public const int DEFAULT_NOTIFICATIONS_POLLING_INTERVAL_SECONDS = 60;
        /// <summary>
        /// Notification polling may range from 15 seconds up to 3600 seconds, which is one hour,
        /// and the default is 60.
        /// </summary>
        public const int MIN_NOTIFICATIONS_POLLING_INTERVAL_SECONDS = 15;
        public const int MAX_NOTIFICATIONS_POLLING_INTERVAL_SECONDS = 3600;
        public const int DEFAULT_RESULT_IDLE_TIMEOUT_MINUTES = 10;
        /// <summary>
        /// The idle timeout bounds of 8 to 30 minutes enclose the default of 10.
        /// </summary>
        public const int MIN_RESULT_IDLE_TIMEOUT_MINUTES = 8;
        public const int MAX_RESULT_IDLE_TIMEOUT_MINUTES = 30;
        /// <summary>
        /// Both waits are in milliseconds: 500 for the ENQ step and 2000 for an ACK.
        /// </summary>
        public const int ENQ_WAIT_MS = 500;
        public const int ACK_WAIT_MS = 2000;
        public const string STATUS_NEW = "NEW";
        public const string STATUS_SENT = "SENT";
        public const string STATUS_ACKED = "ACKED";
        public const string STATUS_ERROR = "ERROR";
        public const string ASTM_TERMINATOR = "EasyRA";
    }
}
