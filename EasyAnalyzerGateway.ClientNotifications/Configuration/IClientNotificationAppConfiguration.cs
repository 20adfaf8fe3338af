namespace EasyAnalyzerGateway.ClientNotifications.Configuration
{
    /// <summary>
    /// Настройки опроса уведомлений, которые каждая программа берёт из своей конфигурации.
    /// </summary>
    public interface IClientNotificationAppConfiguration
    {
        bool NotificationsEnabled { get; }
        int NotificationsPollingIntervalSeconds { get; }
    }
}
