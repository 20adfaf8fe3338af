/*
 * Sets up the SQLite store shared by all analyzers: the constructor makes sure the database file's
 * folder exists and builds a connection string, InitializeDatabase creates the result tables and
 * their indexes, and GetConnection hands out a new open connection on each call. A result row in
 * analysis_results owns its item rows in analysis_result_items, which are deleted with it through
 * the cascading foreign key. InitializeDatabase should run before other code queries these tables.
 */
using System;
using System.Data.SQLite;
using System.IO;

namespace EasyAnalyzerGateway.Core.Data
{
    /// <summary>
    /// Базовый менеджер SQLite: общие таблицы результатов анализов
    /// </summary>
    public class DatabaseManager : IDisposable
    {
        private readonly string _connectionString;

        public string DatabasePath { get; }

        public DatabaseManager(string dbPath)
        {
            DatabasePath = dbPath;
            // GetFullPath resolves a relative path against the current directory first, so a bare
            // file name such as "results.db" still yields its folder; the folder is created only
            // when a non-empty one comes back.
            var directory = Path.GetDirectoryName(Path.GetFullPath(dbPath));
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            // SQLite enforces foreign keys per connection and leaves them off by default, so this
            // setting is what makes ON DELETE CASCADE on analysis_result_items work on every
            // connection this class opens.
            _connectionString = $"Data Source={dbPath};Foreign Keys=True";
        }

        /// <summary>
        /// Создаёт общие таблицы analysis_results и analysis_result_items, если их нет
        /// </summary>
        public void InitializeDatabase()
        {
            using (var connection = GetConnection())
            using (var command = connection.CreateCommand())
            {
                // Every statement uses IF NOT EXISTS, so calling this again on an existing
                // database changes nothing; the DESC index serves newest-first reads by
                // received_datetime, the other speeds up finding a result's items.
                command.CommandText = @"
                    CREATE TABLE IF NOT EXISTS analysis_results (
                        id INTEGER PRIMARY KEY AUTOINCREMENT,
                        specimen_id TEXT,
                        equipment_id TEXT,
                        sample_type TEXT,
                        received_datetime DATETIME NOT NULL,
                        raw_data TEXT,
                        sent_datetime DATETIME,
                        hl7_message TEXT,
                        ack_response TEXT
                    );
                    CREATE TABLE IF NOT EXISTS analysis_result_items (
                        id INTEGER PRIMARY KEY AUTOINCREMENT,
                        analysis_result_id INTEGER NOT NULL REFERENCES analysis_results(id) ON DELETE CASCADE,
                        analyte_code TEXT NOT NULL,
                        analyte_value TEXT,
                        sequence_number INTEGER
                    );
                    CREATE INDEX IF NOT EXISTS idx_analysis_results_received ON analysis_results(received_datetime DESC);
                    CREATE INDEX IF NOT EXISTS idx_analysis_result_items_result ON analysis_result_items(analysis_result_id);";
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Возвращает открытое соединение (внешние ключи включены)
        /// </summary>
        public SQLiteConnection GetConnection()
        {
            // Each call opens a fresh connection; the caller owns it and must dispose it, as
            // InitializeDatabase does with its using block.
            var connection = new SQLiteConnection(_connectionString);
            connection.Open();
            return connection;
        }

        public void Dispose()
        {
        }
    }
}
