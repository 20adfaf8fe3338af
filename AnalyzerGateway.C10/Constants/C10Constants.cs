namespace AnalyzerGateway.C10.Constants
{
    /// <summary>
    /// Константы для C10 адаптера
    /// </summary>
    public static class C10Constants
    {
        /// <summary>
        /// Интервал опроса по умолчанию в секундах (для фонового режима)
        /// </summary>
        public const int DEFAULT_POLLING_INTERVAL_SECONDS = 30;

        /// <summary>
        /// Базовый URL сервера по умолчанию
        /// </summary>
        public const string DEFAULT_SERVER_BASE_URL = "http://203.0.113.10:8081";

        /// <summary>
        /// Порт анализатора по умолчанию
        /// </summary>
        public const int DEFAULT_ANALYZER_PORT = 5067;

        /// <summary>
        /// Таймаут подключения по умолчанию в миллисекундах
        /// </summary>
        public const int DEFAULT_CONNECTION_TIMEOUT_MS = 30000;

        /// <summary>
        /// Таймаут чтения по умолчанию в миллисекундах
        /// </summary>
        public const int DEFAULT_READ_TIMEOUT_MS = 60000;

        /// <summary>
        /// MLLP разделитель начала сообщения
        /// </summary>
        public const byte MLLP_START = 0x0B;

        /// <summary>
        /// MLLP разделитель конца сообщения
        /// </summary>
        public const byte MLLP_END = 0x1C;

        /// <summary>
        /// MLLP разделитель CR
        /// </summary>
        public const byte MLLP_CR = 0x0D;

        /// <summary>
        /// Название анализатора
        /// </summary>
        public const string ANALYZER_NAME = "BioNote VCheck C10";

        /// <summary>
        /// Название адаптера для отправки результатов на ЕНОТ сервер
        /// </summary>
        public const string ADAPTER_NAME = "ЕНОТ";

        /// <summary>
        /// Минимальная длина идентификатора оборудования
        /// </summary>
        public const int MIN_EQUIPMENT_ID_LENGTH = 5;

        /// <summary>
        /// Максимальная длина идентификатора оборудования
        /// </summary>
        public const int MAX_EQUIPMENT_ID_LENGTH = 100;

        /// <summary>
        /// Лимит записей в БД
        /// </summary>
        public const int MAX_DATABASE_RECORDS = 100;
    }
}
