/*
 * Holds the NX500i gateway settings. Most properties start from Nx500iConstants defaults. It
 * implements the notification settings interface, so the notification polling service reads
 * NotificationsEnabled and NotificationsPollingIntervalSeconds straight from this object.
 */
using AnalyzerGateway.NX500i.Constants;
using EasyAnalyzerGateway.ClientNotifications.Configuration;

namespace AnalyzerGateway.NX500i.Configuration
{
    /// <summary>
    /// Настройки шлюза NX500i (nx500i_config.json рядом с исполняемым файлом)
    /// </summary>
    public class Nx500iConfiguration : IClientNotificationAppConfiguration
    {
        public string ServerBaseUrl { get; set; } = Nx500iConstants.DEFAULT_SERVER_BASE_URL;
        public int ResultServerPort { get; set; } = Nx500iConstants.DEFAULT_RESULT_SERVER_PORT;
        public int Nx500iListenPort { get; set; } = Nx500iConstants.DEFAULT_NX500I_LISTEN_PORT;
        public int PollingIntervalSeconds { get; set; } = Nx500iConstants.DEFAULT_POLLING_INTERVAL_SECONDS;
        public bool NotificationsEnabled { get; set; } = Nx500iConstants.DEFAULT_NOTIFICATIONS_ENABLED;
        public int NotificationsPollingIntervalSeconds { get; set; } = Nx500iConstants.DEFAULT_NOTIFICATIONS_POLLING_INTERVAL_SECONDS;
        /// <summary>
        /// Has no default and stays null until set; the NX500i database view shows it in its window
        /// title.
        /// </summary>
        public string EquipmentId { get; set; }
        public int TimeoutMs { get; set; } = Nx500iConstants.DEFAULT_CONNECTION_TIMEOUT_MS;
        public int AnalyzerReadTimeoutMs { get; set; } = Nx500iConstants.DEFAULT_READ_TIMEOUT_MS;
        /// <summary>
        /// Default log retention, in days, set here and not taken from Nx500iConstants.
        /// </summary>
        public int LogRetentionDays { get; set; } = 90;
        /// <summary>
        /// Has no default and stays null until set.
        /// </summary>
        public string DatabasePath { get; set; }
    }
}
