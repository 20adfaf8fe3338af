/*
 * Adapts the BC-2800Vet adapter configuration to the client-notification settings interface,
 * reading each value from the wrapped object whenever a property is accessed.
 */
using AnalyzerGateway.MindrayBC2800Vet.Configuration;
using EasyAnalyzerGateway.ClientNotifications.Configuration;

namespace AnalyzerGateway.MindrayBC2800Vet.Notifications
{
    internal sealed class MindrayBC2800VetNotificationConfiguration : IClientNotificationAppConfiguration
    {
        /// <summary>
        /// Held by reference rather than copied, so changes to the adapter configuration after
        /// construction show through.
        /// </summary>
        private readonly MindrayBC2800VetAdapterConfiguration _config;

        public MindrayBC2800VetNotificationConfiguration(MindrayBC2800VetAdapterConfiguration config)
        {
            _config = config;
        }

        /// <summary>
        /// With no configuration, notifications are on and polled every 60 seconds.
        /// </summary>
        public bool NotificationsEnabled => _config?.NotificationsEnabled ?? true;
        public int NotificationsPollingIntervalSeconds => _config?.NotificationsPollingIntervalSeconds ?? MindrayBC2800VetAdapterConfiguration.DefaultNotificationsPollingIntervalSeconds;
    }
}
