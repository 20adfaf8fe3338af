namespace AnalyzerGateway.iSmart30Vet.Constants
{
    /// <summary>
    /// Коды ошибок для iSmart-30Vet анализатора.
    /// Codes are sequential from I30Err001 to I30Err013 across all groups, so a new code takes
    /// the next free number.
    /// </summary>
    public static class I30ErrorCodes
    {
        // Ошибки инициализации COM-порта
        public const string COM_PORT_NOT_FOUND = "I30Err001";
        public const string COM_PORT_OPEN_FAILED = "I30Err002";
        public const string COM_PORT_ERROR = "I30Err003";

        // Ошибки приёма данных
        public const string COM_DATA_RECEIVED_ERROR = "I30Err004";
        public const string PARSE_ERROR = "I30Err005";
        public const string ASTM_ACK_SEND_FAILED = "I30Err006";
        public const string BUFFER_OVERFLOW = "I30Err007";

        // Ошибки адаптера
        public const string ADAPTER_OFFLINE = "I30Err008";
        public const string ADAPTER_SEND_FAILED = "I30Err009";

        // Ошибки БД
        public const string DATABASE_INIT_FAILED = "I30Err010";
        public const string DATABASE_SAVE_FAILED = "I30Err011";

        // Ошибки конфигурации
        public const string CONFIG_LOAD_FAILED = "I30Err012";
        public const string PORT_RESTART_FAILED = "I30Err013";
    }
}
