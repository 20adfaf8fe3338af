using System;
using System.Data.SQLite;
using EasyAnalyzerGateway.ClientNotifications.Data;
using EasyAnalyzerGateway.Core.Data;

namespace AnalyzerGateway.EasyRA.Data
{
    /// <summary>
    /// EasyRA database manager with EasyRA-specific tables (extends EasyAnalyzerGateway.Core.DatabaseManager).
    /// Contains easyra_orders, easyra_order_tests and result-buffer tables in addition to base schema.
    /// </summary>
    public class EasyRaDatabaseManager : DatabaseManager, IClientNotificationsDatabase
    {
        private readonly string _dbPath;

        public string DatabasePath => _dbPath;

        /// <summary>
        /// Initializes the database manager with EasyRA-specific tables.
        /// </summary>
        /// <param name="dbPath">Path to SQLite database file</param>
        public EasyRaDatabaseManager(string dbPath) : base(dbPath)
        {
            // The base constructor has already received dbPath before this check runs.
            _dbPath = dbPath ?? throw new ArgumentNullException(nameof(dbPath));
        }

        #region Database Initialization

        /// <summary>
        /// Initializes the database, creating both base tables and EasyRA-specific tables.
        /// </summary>
        public new void InitializeDatabase()
        {
            // Call base initialization first
            base.InitializeDatabase();

            // Call EasyRA-specific initialization
            EnsureOrdersTables();
            // Both Ensure methods are also public and use CREATE IF NOT EXISTS, so running them
            // again after start-up only adds what is missing.
            EnsureResultBufferTables();
        }

        /// <summary>
        /// Ensures the easyra_orders and related tables exist, creating them if necessary.
        /// Idempotent: safe to call multiple times.
        /// </summary>
        public void EnsureOrdersTables()
        {
            using (var connection = GetConnection())
            {
                // Order tables and their indexes are created on a connection opened only for this
                // call.
                CreateOrdersTables(connection);
            }
        }

        /// <summary>
        /// Creates EasyRA-specific order tables with proper indexes.
        /// </summary>
        private void CreateOrdersTables(SQLiteConnection connection)
        {
            // Table for EasyRA orders received from RIMS
            ExecuteNonQuery(connection, @"
                CREATE TABLE IF NOT EXISTS easyra_orders (
                    urit_id INTEGER PRIMARY KEY,
                    uuid TEXT NOT NULL,
                    version TEXT,
                    request_date TEXT,
                    name_of_animal TEXT,
                    name_of_owner TEXT,
                    birth_date TEXT,
                    gender TEXT,
                    age TEXT,
                    weight TEXT,
                    status TEXT NOT NULL,
                    hl7_message TEXT,
                    added_at DATETIME NOT NULL,
                    updated_at DATETIME,
                    sent_at DATETIME,
                    acked_at DATETIME,
                    error_message TEXT
                );");

            // Index on UUID for correlation
            ExecuteNonQuery(connection, "CREATE INDEX IF NOT EXISTS idx_easyra_orders_uuid ON easyra_orders(uuid);");

            // Index on status for queue queries
            ExecuteNonQuery(connection, "CREATE INDEX IF NOT EXISTS idx_easyra_orders_status ON easyra_orders(status);");

            // Index on added_at for chronological ordering
            ExecuteNonQuery(connection, "CREATE INDEX IF NOT EXISTS idx_easyra_orders_added_at ON easyra_orders(added_at DESC);");

            // Child table: order tests (1:N relationship with orders)
            ExecuteNonQuery(connection, @"
                CREATE TABLE IF NOT EXISTS easyra_order_tests (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    urit_id INTEGER NOT NULL,
                    test_code TEXT NOT NULL,
                    sequence_number INTEGER,
                    FOREIGN KEY (urit_id) REFERENCES easyra_orders(urit_id) ON DELETE CASCADE
                );");

            // Client-notification tables (schema owned by the shared module).
            ClientNotificationSchema.EnsureTables(connection, "easyra");
        }

        #endregion

        #region Result Buffer Tables

        /// <summary>
        /// Ensures the result-buffer tables exist, creating them if necessary.
        /// </summary>
        public void EnsureResultBufferTables()
        {
            using (var connection = GetConnection())
            {
                // The result-buffer tables are also ensured from the repository constructor, so
                // the repository works even if InitializeDatabase was never called.
                CreateResultBufferTables(connection);
            }
        }

        private void CreateResultBufferTables(SQLiteConnection connection)
        {
            // The primary key on (specimen_id, test_code) keeps one row per test for each
            // specimen; later fragments replace rather than append.
            ExecuteNonQuery(connection, @"
                CREATE TABLE IF NOT EXISTS easyra_result_buffer (
                    specimen_id TEXT NOT NULL,
                    test_code TEXT NOT NULL,
                    adapter_key TEXT,
                    value TEXT,
                    is_unreportable INTEGER NOT NULL DEFAULT 0,
                    raw_fragment TEXT,
                    received_at DATETIME NOT NULL,
                    PRIMARY KEY (specimen_id, test_code)
                );");

            // Supports grouping by received time when looking for stale specimens.
            ExecuteNonQuery(connection, @"
                CREATE INDEX IF NOT EXISTS idx_easyra_result_buffer_received
                ON easyra_result_buffer(received_at);");

            // Specimens already posted to the server.
            ExecuteNonQuery(connection, @"
                CREATE TABLE IF NOT EXISTS easyra_result_sent (
                    specimen_id TEXT PRIMARY KEY,
                    sent_at DATETIME NOT NULL
                );");
        }

        /// <summary>
        /// Execute a non-query SQL command.
        /// </summary>
        private static void ExecuteNonQuery(SQLiteConnection connection, string sql)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }

        #endregion

        #region IClientNotificationsDatabase Implementation

        /// <summary>
        /// Explicit interface implementation that forwards to the base GetConnection for the shared
        /// notification code.
        /// </summary>
        SQLiteConnection IClientNotificationsDatabase.GetConnection() => GetConnection();

        #endregion
    }
}
