using AnalyzerGateway.C10.Constants;

namespace AnalyzerGateway.C10.Configuration
{
    /// <summary>
    /// Конфигурация C10 (хранится в c10_config.json)
    /// </summary>
    public class C10Configuration
    {
        public string ServerBaseUrl { get; set; } = C10Constants.DEFAULT_SERVER_BASE_URL;
        public string AnalyzerHost { get; set; }
        public int AnalyzerPort { get; set; } = C10Constants.DEFAULT_ANALYZER_PORT;
        public int ResultServerPort { get; set; }
        public int PollingIntervalSeconds { get; set; } = C10Constants.DEFAULT_POLLING_INTERVAL_SECONDS;
        public string EquipmentId { get; set; }
        public int LogRetentionDays { get; set; }
        public string DatabasePath { get; set; }
        public bool EnableDatabaseLogging { get; set; }

        /// <summary>
        /// Хост сервера результатов (HL7); пустой - хост из ServerBaseUrl
        /// </summary>
        public string AdapterHost { get; set; }

        /// <summary>
        /// Таймауты в миллисекундах: окно настроек их не задаёт, поэтому значения по умолчанию не нулевые
        /// </summary>
        public int TimeoutMs { get; set; } = C10Constants.DEFAULT_CONNECTION_TIMEOUT_MS;
        public int AnalyzerTimeoutMs { get; set; } = C10Constants.DEFAULT_CONNECTION_TIMEOUT_MS;
        public int AnalyzerReadTimeoutMs { get; set; } = C10Constants.DEFAULT_READ_TIMEOUT_MS;
    }
}
