/*
 * Extends the shared database setup with the schema for this analyzer. After the base
 * initialization runs, it renames a legacy set of c10_ tables to nx500i_ names, but only when the
 * old orders table exists and the new one does not. It then creates the nx500i order, order-test
 * and result-metadata tables with their indexes. Finally it asks ClientNotificationSchema to
 * ensure its tables under the "nx500i" prefix. The migration must run before the CREATE TABLE IF
 * NOT EXISTS statements: once nx500i_orders exists, the migration check treats the work as done,
 * and any old data would stay under the c10 names.
 */
using System.Data.SQLite;
using System.Linq;
using AnalyzerGateway.NX500i.Core;
using AnalyzerGateway.NX500i.Core.Data;
using AnalyzerGateway.NX500i.Core.Models;

namespace AnalyzerGateway.NX500i.Data
{
    using EasyAnalyzerGateway.ClientNotifications.Data;

    public class Nx500iDatabaseManager : AnalyzerGateway.NX500i.Core.Data.DatabaseManager, IClientNotificationsDatabase
    {
        public Nx500iDatabaseManager(string dbPath) : base(dbPath)
        {
        }

        /// <summary>
        /// Because this hides the base method with new rather than overriding it, the extra tables
        /// are created only when the call goes through an Nx500iDatabaseManager-typed reference. A
        /// call through a DatabaseManager reference runs the base version alone.
        /// </summary>
        public new void InitializeDatabase()
        {
            // The base tables come first because nx500i_result_metadata declares a foreign key to
            // analysis_results.
            base.InitializeDatabase();
            
            // The migration and the table creation share this one connection, in that order.
            using (var connection = GetConnection())
            {
                // Migrate from c10 tables if they exist (migration)
                MigrateFromC10IfNeeded(connection);
                
                // Create PrideTra-specific tables
                CreatePrideTraTables(connection);
            }
        }

        private void MigrateFromC10IfNeeded(SQLiteConnection connection)
        {
            // Check if c10_orders table exists
            var checkOldTable = "SELECT name FROM sqlite_master WHERE type='table' AND name='c10_orders'";
            using (var checkCommand = new SQLiteCommand(checkOldTable, connection))
            {
                var result = checkCommand.ExecuteScalar();
                // ExecuteScalar returns null when the query yields no rows, so null means there is
                // no c10_orders table.
                if (result == null)
                {
                    // No old tables, migration not needed
                    return;
                }
            }

            // Check if nx500i tables already exist
            var checkNewTable = "SELECT name FROM sqlite_master WHERE type='table' AND name='nx500i_orders'";
            using (var checkNewCommand = new SQLiteCommand(checkNewTable, connection))
            {
                var result = checkNewCommand.ExecuteScalar();
                // A non-null name means nx500i_orders already exists, so renaming onto it is
                // skipped, whether or not c10 tables remain.
                if (result != null)
                {
                    // New tables already exist, migration already done
                    return;
                }
            }

            // Rename tables
            try
            {
                // The three renames run in sequence with no transaction. If one throws, the catch
                // swallows the exception, later renames are not attempted, and earlier ones stay
                // in effect.
                using (var cmd = new SQLiteCommand("ALTER TABLE c10_orders RENAME TO nx500i_orders", connection))
                {
                    cmd.ExecuteNonQuery();
                }
                
                using (var cmd = new SQLiteCommand("ALTER TABLE c10_order_tests RENAME TO nx500i_order_tests", connection))
                {
                    cmd.ExecuteNonQuery();
                }
                
                using (var cmd = new SQLiteCommand("ALTER TABLE c10_result_metadata RENAME TO nx500i_result_metadata", connection))
                {
                    cmd.ExecuteNonQuery();
                }
            }
            catch
            {
                // Ignore if already renamed
            }
        }

        /// <summary>
        /// Every statement uses IF NOT EXISTS, so running this on each start leaves existing
        /// tables, indexes and rows unchanged.
        /// </summary>
        private void CreatePrideTraTables(SQLiteConnection connection)
        {
            // Tables for PrideTra orders
            var createOrdersTable = @"
                CREATE TABLE IF NOT EXISTS nx500i_orders (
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
                );";

            var createUuidIndex = @"
                CREATE INDEX IF NOT EXISTS idx_nx500i_orders_uuid 
                    ON nx500i_orders(uuid);";

            var createStatusIndex = @"
                CREATE INDEX IF NOT EXISTS idx_nx500i_orders_status 
                    ON nx500i_orders(status);";

            var createAddedAtIndex = @"
                CREATE INDEX IF NOT EXISTS idx_nx500i_orders_added_at 
                    ON nx500i_orders(added_at DESC);";
            
            // Test rows hang off an order by urit_id, and ON DELETE CASCADE removes them with the
            // order only when SQLite foreign key enforcement is on for the connection.
            var createTestsTable = @"
                CREATE TABLE IF NOT EXISTS nx500i_order_tests (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    urit_id INTEGER NOT NULL,
                    test_code TEXT NOT NULL,
                    sequence_number INTEGER,
                    FOREIGN KEY (urit_id) REFERENCES nx500i_orders(urit_id) ON DELETE CASCADE
                );";
            
            // Table for PrideTra metadata in analysis_results
            var createMetadataTable = @"
                CREATE TABLE IF NOT EXISTS nx500i_result_metadata (
                    analysis_result_id INTEGER PRIMARY KEY,
                    uuid TEXT,
                    urit_id INTEGER,
                    message_control_id TEXT,
                    FOREIGN KEY (analysis_result_id) REFERENCES analysis_results(id) ON DELETE CASCADE
                );";

            // One command object is reused by swapping CommandText. The orders table is created
            // before its indexes and before the tests table that references it.
            using (var command = connection.CreateCommand())
            {
                command.CommandText = createOrdersTable;
                command.ExecuteNonQuery();
                
                command.CommandText = createUuidIndex;
                command.ExecuteNonQuery();

                command.CommandText = createStatusIndex;
                command.ExecuteNonQuery();

                command.CommandText = createAddedAtIndex;
                command.ExecuteNonQuery();
                
                command.CommandText = createTestsTable;
                command.ExecuteNonQuery();

                command.CommandText = createMetadataTable;
                command.ExecuteNonQuery();

                // Create client notification tables
                EasyAnalyzerGateway.ClientNotifications.Data.ClientNotificationSchema.EnsureTables(connection, "nx500i");
            }
        }

    }
}
