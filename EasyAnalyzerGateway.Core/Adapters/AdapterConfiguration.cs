/*
 * Holds the adapter, serial-port and logging settings. AdapterMonitor reads AdapterHost and
 * AdapterPort, and RemoteAdapterClient also reads EquipmentId and TimeoutMs.
 */
namespace EasyAnalyzerGateway.Core.Adapters
{
    /// <summary>
    /// Общие настройки адаптера (JavaScriptSerializer сохраняет и читает их как JSON)
    /// </summary>
    public class AdapterConfiguration
    {
        public string AdapterHost { get; set; }
        public int AdapterPort { get; set; }
        public string EquipmentId { get; set; }
        public int LogRetentionDays { get; set; } = 90;
        public string ComPort { get; set; }
        public int BaudRate { get; set; }
        public string BaseUrl { get; set; }
        /// <summary>
        /// Zero or negative makes RemoteAdapterClient use 30000 ms.
        /// </summary>
        public int TimeoutMs { get; set; }
        public bool EnableDatabaseLogging { get; set; } = true;
        public string DatabasePath { get; set; }
    }
}
