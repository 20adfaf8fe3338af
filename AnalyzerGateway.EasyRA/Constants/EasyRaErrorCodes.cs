/*
 * Fixed eight-character error codes grouped by area: serial port, parsing and ACK, buffer,
 * adapter, database, workflow, configuration and port restart.
 */
namespace AnalyzerGateway.EasyRA.Constants
{
    /// <summary>Коды ошибок для EasyRA — RAErr0XX (8 символов)</summary>
    public static class EasyRaErrorCodes
    {
        /// <summary>
        /// Serial-port codes 001 to 004 separate a missing port, an open failure, general port
        /// errors and receive errors.
        /// </summary>
        public const string COM_PORT_NOT_FOUND = "RAErr001";
        public const string COM_PORT_OPEN_FAILED = "RAErr002";
        public const string COM_PORT_ERROR = "RAErr003";
        public const string COM_DATA_RECEIVED_ERROR = "RAErr004";
        public const string PARSE_ERROR = "RAErr005";
        public const string ASTM_ACK_SEND_FAILED = "RAErr006";
        public const string BUFFER_OVERFLOW = "RAErr007";
        /// <summary>
        /// Adapter codes 008 and 009 separate an offline adapter from a failed send.
        /// </summary>
        public const string ADAPTER_OFFLINE = "RAErr008";
        public const string ADAPTER_SEND_FAILED = "RAErr009";
        public const string DATABASE_INIT_FAILED = "RAErr010";
        public const string DATABASE_SAVE_FAILED = "RAErr011";
        /// <summary>
        /// The 21 codes use 001 through 021 once each, but 012 and 013 are declared last, after the
        /// workflow codes.
        /// </summary>
        public const string WORKFLOW_EMPTY_QUEUE = "RAErr014";
        public const string WORKFLOW_POLL_FAILED = "RAErr015";
        public const string WORKFLOW_SEND_ORDER_FAILED = "RAErr016";
        public const string WORKFLOW_DB_SAVE_ORDER = "RAErr017";
        public const string WORKFLOW_DB_GET_ORDER = "RAErr018";
        public const string WORKFLOW_DB_UPDATE_STATUS = "RAErr019";
        public const string WORKFLOW_ASTM_PARSE = "RAErr020";
        public const string WORKFLOW_COM_SEND = "RAErr021";
        public const string CONFIG_LOAD_FAILED = "RAErr012";
        public const string PORT_RESTART_FAILED = "RAErr013";
    }
}
