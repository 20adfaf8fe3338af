/*
 * Reads and writes one program's notifications in its own table, named from the prefix by
 * ClientNotificationSchema. Each public method runs one SQL statement through Run, which opens a
 * connection, binds the parameters and the current time as @now, executes, and then disposes the
 * command and connection. The text primary key on id is what makes AddIfNew store each
 * notification only once, and a null read_at is what marks a notification as unread.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;

namespace EasyAnalyzerGateway.ClientNotifications.Data
{
    /// <summary>
    /// Хранение уведомлений в таблице программы (см. ClientNotificationSchema).
    /// </summary>
    public sealed class ClientNotificationRepository
    {
        private readonly IClientNotificationsDatabase _database;
        /// <summary>
        /// The table name is placed into the SQL text directly, so it comes only from the prefix
        /// passed to the constructor.
        /// </summary>
        private readonly string _table;

        public ClientNotificationRepository(IClientNotificationsDatabase database, string prefix)
        {
            _database = database ?? throw new ArgumentNullException(nameof(database));
            _table = ClientNotificationSchema.TableName(prefix);
        }

        /// <summary>
        /// Сохраняет уведомление, если уведомления с тем же Id ещё нет; true, когда оно новое.
        /// </summary>
        public bool AddIfNew(ClientNotification notification)
        {
            // INSERT OR IGNORE on the id primary key changes 0 rows for an Id that is already
            // stored, so this returns false; it returns true only for a row that was really
            // inserted. @now is supplied by Run.
            return Run($@"INSERT OR IGNORE INTO {_table} (id, title, message, created_at, is_visual, received_at)
                          VALUES (@id, @title, @message, @createdAt, @isVisual, @now)",
                c => c.ExecuteNonQuery(),
                ("@id", notification.Id), ("@title", notification.Title), ("@message", notification.Message),
                ("@createdAt", notification.CreatedAt), ("@isVisual", notification.IsVisual ? 1 : 0)) == 1;
        }

        public int CountPendingVisualUnread()
        {
            // Counts visual notifications that have never been marked read.
            return Convert.ToInt32(Run($"SELECT COUNT(*) FROM {_table} WHERE is_visual = 1 AND read_at IS NULL",
                c => c.ExecuteScalar()));
        }

        /// <summary>
        /// Визуальные уведомления, новые первыми.
        /// </summary>
        public List<ClientNotification> GetVisualHistory()
        {
            // rowid breaks ties between notifications received at the same moment, so the one
            // inserted later still comes first.
            return Run($"SELECT id, title, message, created_at, read_at FROM {_table} WHERE is_visual = 1 ORDER BY received_at DESC, rowid DESC",
                c =>
                {
                    var list = new List<ClientNotification>();
                    using (var reader = c.ExecuteReader())
                        while (reader.Read())
                            list.Add(new ClientNotification
                            {
                                Id = reader.GetString(0),
                                Title = reader.IsDBNull(1) ? "" : reader.GetString(1),
                                Message = reader.IsDBNull(2) ? "" : reader.GetString(2),
                                CreatedAt = reader.IsDBNull(3) ? "" : reader.GetString(3),
                                IsRead = !reader.IsDBNull(4)
                            });
                    return list;
                });
        }

        /// <summary>
        /// Отмечает прочитанным одно уведомление (id) или все (id = null).
        /// </summary>
        public void MarkRead(string id = null)
        {
            // A null @id matches every row, so MarkRead() marks all unread notifications. Rows
            // that are already read keep their original read_at.
            Run($"UPDATE {_table} SET read_at = @now WHERE read_at IS NULL AND (@id IS NULL OR id = @id)",
                c => c.ExecuteNonQuery(), ("@id", id));
        }

        /// <summary>
        /// Opens a connection for each call; the command and the connection are disposed before the
        /// result is returned.
        /// </summary>
        private T Run<T>(string sql, Func<SQLiteCommand, T> execute, params (string Name, object Value)[] parameters)
        {
            using (var connection = _database.GetConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                // @now is bound for every statement, whether or not the SQL uses it.
                command.Parameters.AddWithValue("@now", DateTime.Now);
                foreach (var p in parameters)
                    command.Parameters.AddWithValue(p.Name, p.Value ?? DBNull.Value);
                return execute(command);
            }
        }
    }
}
