/*
 * Runs C10 repository SQL. ExecuteAsync opens one connection per call on a thread-pool task and
 * hands it to a callback, which uses Execute for statements and Read for row-by-row results, both
 * built through Command.
 */
using System;
using System.Data.SQLite;
using System.Threading.Tasks;
using AnalyzerGateway.C10.Core.Data;

namespace AnalyzerGateway.C10.Data
{
    /// <summary>
    /// Выполнение запросов репозиториев C10: своё соединение на вызов, ошибка - DatabaseException с кодом
    /// </summary>
    internal static class C10DatabaseCommands
    {
        public static Task<T> ExecuteAsync<T>(this C10DatabaseManager databaseManager, string errorCode, string message,
            string sql, string sqlParams, Func<SQLiteConnection, T> action)
        {
            // The callback runs off the calling thread, and the connection is disposed when it
            // returns or throws, so the callback must not keep the connection or a reader beyond
            // the call.
            return Task.Run(() =>
            {
                try
                {
                    using (var connection = databaseManager.GetConnection())
                    {
                        return action(connection);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, including opening the connection, surfaces as DatabaseException
                    // with the error code, message, SQL, parameter text and database path, and the
                    // original exception inside it.
                    throw new DatabaseException(errorCode, message, sql, sqlParams, databaseManager.DatabasePath, ex);
                }
            });
        }

        private static SQLiteCommand Command(this SQLiteConnection connection, string sql, params (string Name, object? Value)[] parameters)
        {
            var command = new SQLiteCommand(sql, connection);
            foreach (var parameter in parameters)
            {
                // Null values become DBNull.Value, so an omitted optional field is stored as SQL
                // NULL.
                command.Parameters.AddWithValue(parameter.Name, parameter.Value ?? DBNull.Value);
            }
            return command;
        }

        public static int Execute(this SQLiteConnection connection, string sql, params (string Name, object? Value)[] parameters)
        {
            using (var command = connection.Command(sql, parameters))
            {
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Выполняет запрос и вызывает onRow для каждой строки
        /// </summary>
        public static void Read(this SQLiteConnection connection, string sql, Action<SQLiteDataReader> onRow, params (string Name, object? Value)[] parameters)
        {
            using (var command = connection.Command(sql, parameters))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    onRow(reader);
                }
            }
        }
    }
}
