/*
 * Exposes the adapter's DatabaseManager to the client-notification library through
 * IClientNotificationsDatabase, returning whatever connection the manager supplies; a null manager
 * is rejected at construction.
 */
using System.Data.SQLite;
using EasyAnalyzerGateway.ClientNotifications.Data;
using EasyAnalyzerGateway.Core.Data;

namespace AnalyzerGateway.MindrayBC2800Vet.Notifications
{
    internal sealed class MindrayBC2800VetNotificationDatabase : IClientNotificationsDatabase
    {
        private readonly DatabaseManager _databaseManager;

        public MindrayBC2800VetNotificationDatabase(DatabaseManager databaseManager)
        {
            _databaseManager = databaseManager ?? throw new System.ArgumentNullException(nameof(databaseManager));
        }

        public SQLiteConnection GetConnection()
        {
            return _databaseManager.GetConnection();
        }
    }
}
