/*
 * Gathers the gateway's compile-time defaults and limits: polling and notification intervals,
 * network ports and timeouts, MLLP/HL7 framing bytes, order status strings, message type codes and
 * data field sizes. Because each member is const, its value is copied into every calling assembly
 * at compile time, so changing one takes effect only after those callers are rebuilt.
 */
namespace AnalyzerGateway.NX500i.Constants
{
    /// <summary>
    /// Константы для NX500i
    /// </summary>
    public static class Nx500iConstants
    {
        // Общие настройки
        public const int DEFAULT_POLLING_INTERVAL_SECONDS = 0;
        public const bool DEFAULT_NOTIFICATIONS_ENABLED = true;
        public const int DEFAULT_NOTIFICATIONS_POLLING_INTERVAL_SECONDS = 60;
        /// <summary>
        /// The notification polling interval is bounded from 15 s to 3600 s (one hour), and the 60
        /// s default lies inside that range.
        /// </summary>
        public const int MIN_NOTIFICATIONS_POLLING_INTERVAL_SECONDS = 15;
        public const int MAX_NOTIFICATIONS_POLLING_INTERVAL_SECONDS = 3600;
        public const string DEFAULT_SERVER_BASE_URL = "http://203.0.113.10:8081";
        public const int DEFAULT_RESULT_SERVER_PORT = 5067;

        // Настройки NX500i
        public const int DEFAULT_NX500I_LISTEN_PORT = 65535;  // Порт для прослушивания анализатора (если анализатор сам подключается)
        /// <summary>
        /// Both timeouts are in milliseconds: 10000 allows 10 s to connect, and 60000 allows 60 s
        /// to wait on a read.
        /// </summary>
        public const int DEFAULT_CONNECTION_TIMEOUT_MS = 10000;
        public const int DEFAULT_READ_TIMEOUT_MS = 60000;

        // MLLP / HL7
        public const byte MLLP_START = 0x0B;
        /// <summary>
        /// MLLP wraps each HL7 message as start byte 0x0B, the payload, then end byte 0x1C followed
        /// by carriage return 0x0D.
        /// </summary>
        public const byte MLLP_END = 0x1C;
        public const byte MLLP_CR = 0x0D;
        /// <summary>
        /// These are the ASCII control bytes for start of text, end of text and end of transmission
        /// block.
        /// </summary>
        public const byte STX = 0x02;
        public const byte ETX = 0x03;
        public const byte ETB = 0x17;

        // Названия
        public const string ANALYZER_NAME = "Fujifilm DRI-CHEM NX500i";
        public const string ADAPTER_NAME = "ЕНОТ";

        // Ограничения на данные
        public const int MIN_EQUIPMENT_ID_LENGTH = 5;
        public const int MAX_EQUIPMENT_ID_LENGTH = 100;
        public const int MAX_DATABASE_RECORDS = 100;

        // Статусы ордеров
        public const string ORDER_STATUS_NEW = "new";
        /// <summary>
        /// Status values are lowercase strings, and two of them contain spaces, so any stored
        /// status text has to use these exact spellings.
        /// </summary>
        public const string ORDER_STATUS_ANALYZING = "analyzing";
        public const string ORDER_STATUS_RESULTS_RECEIVED = "results received";
        public const string ORDER_STATUS_SENT_TO_SERVER = "sent to server";
        public const string ORDER_STATUS_ERROR = "error";

        // QBP/QCK field counts
        public const int HEADER_FIELD_COUNT = 12;
        public const int TEST_BLOCK_FIELD_COUNT = 8;

        // Message types
        public const string MESSAGE_TYPE_RESULT = "R";
        public const string MESSAGE_TYPE_WORKLIST = "I";
        public const string MESSAGE_TYPE_SAMPLE = "W";
        public const string MESSAGE_TYPE_START = "S";
        public const string MESSAGE_TYPE_ERROR = "E";

        // Sample data fields
        public const int FIELD_SAMPLE_NO = 13;
        /// <summary>
        /// Sample number, patient id and patient name all share the value 13, and index count and
        /// species share 2, so these values cannot act as distinct field keys.
        /// </summary>
        public const int FIELD_PATIENT_ID = 13;
        public const int FIELD_PATIENT_NAME = 13;
        public const int FIELD_NUMBER_OF_INDEXES = 2;
        public const int FIELD_SPECIES = 2;
        public const int FIELD_SEX = 1;
        public const int FIELD_AGE = 3;
        public const int FIELD_NUMBER_OF_TESTS = 2;
        public const int FIELD_TEST_NAME = 8;

        // Constants for QBP/QCK
        public const int MAX_WORKLIST_INDEXES_PER_REPLY = 20;
        public const int MAX_TESTS_PER_SAMPLE = 20;
    }
}
