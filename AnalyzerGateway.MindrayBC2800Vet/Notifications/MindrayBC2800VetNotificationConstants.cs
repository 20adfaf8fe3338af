/*
 * Holds a table-name prefix and the allowed polling interval for notifications, 15 to 3600
 * seconds.
 */
namespace AnalyzerGateway.MindrayBC2800Vet.Notifications
{
    internal static class MindrayBC2800VetNotificationConstants
    {
        public const string TablePrefix = "mindraybc2800vet";

        public const int MinNotificationsPollingIntervalSeconds = 15;

        public const int MaxNotificationsPollingIntervalSeconds = 3600;
    }
}
