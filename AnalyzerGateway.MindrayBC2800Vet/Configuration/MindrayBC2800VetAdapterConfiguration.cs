/*
 * Adapter settings that add notification options to the shared adapter configuration. The
 * constructor replaces the inherited baud rate with the analyzer's 19200 default. A new object
 * starts with notifications and confirmation enabled and a 60-second polling interval.
 */
using AnalyzerGateway.MindrayBC2800Vet.Communication;
using EasyAnalyzerGateway.ClientNotifications.Configuration;
using EasyAnalyzerGateway.Core.Adapters;

namespace AnalyzerGateway.MindrayBC2800Vet.Configuration
{
    public class MindrayBC2800VetAdapterConfiguration : AdapterConfiguration, IClientNotificationAppConfiguration
    {
        public MindrayBC2800VetAdapterConfiguration()
        {
            BaudRate = MindrayBC2800VetSerial.DefaultBaudRate;
        }

        public const bool DefaultNotificationsEnabled = true;
        public const int DefaultNotificationsPollingIntervalSeconds = 60;
        public const bool DefaultConfirmationEnabled = true;

        // Порт HTTP API: вместе с адресом адаптера задаёт адрес сервера
        // уведомлений (не HL7-порт AdapterPort).
        public int AdapterHttpPort { get; set; }

        /// <summary>
        /// Explicit notification server address; when it is not blank it takes precedence over the
        /// address built from AdapterHost and AdapterHttpPort.
        /// </summary>
        public string NotificationServerBaseUrl { get; set; }

        public bool NotificationsEnabled { get; set; } = DefaultNotificationsEnabled;
        public int NotificationsPollingIntervalSeconds { get; set; } = DefaultNotificationsPollingIntervalSeconds;
        public bool ConfirmationEnabled { get; set; } = DefaultConfirmationEnabled;
    }
}
