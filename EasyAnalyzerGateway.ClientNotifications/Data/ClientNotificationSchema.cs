/*
 * Creates the notification table for one program. The table name is the given prefix followed by
 * "_client_notifications", and the creation is skipped if the table already exists.
 */
using System.Data.SQLite;

namespace EasyAnalyzerGateway.ClientNotifications.Data
{
    /// <summary>
    /// Таблица уведомлений одной программы: {prefix}_client_notifications в её базе.
    /// </summary>
    public static class ClientNotificationSchema
    {
        /// <summary>
        /// For example, prefix "p" gives "p_client_notifications".
        /// </summary>
        public static string TableName(string prefix) => prefix + "_client_notifications";

        public static void EnsureTables(SQLiteConnection connection, string prefix)
        {
            using (var command = connection.CreateCommand())
            {
                // IF NOT EXISTS makes repeated calls harmless, but an existing table is left as it
                // is even if its columns differ from these.
                command.CommandText = $@"
                    CREATE TABLE IF NOT EXISTS {TableName(prefix)} (
                        id TEXT PRIMARY KEY,
                        title TEXT,
                        message TEXT,
                        created_at TEXT,
                        is_visual INTEGER NOT NULL DEFAULT 1,
                        received_at DATETIME NOT NULL,
                        read_at DATETIME
                    );";
                command.ExecuteNonQuery();
            }
        }
    }
}
