/*
 * Extends the shared SQLite schema with three C10A tables: c10_orders keyed by urit_id,
 * c10_order_tests holding test codes per order, and c10_result_metadata attached to rows of
 * analysis_results. InitializeDatabase runs the base initialization first, then creates the C10
 * tables and their indexes on one connection from GetConnection and disposes it afterwards. Every
 * statement uses IF NOT EXISTS, so running initialization again on an existing file leaves its
 * tables and data as they are.
 */
using System.Data.SQLite;
using EasyAnalyzerGateway.Core.Data;

namespace AnalyzerGateway.C10.Data
{
    /// <summary>
    /// Расширенный DatabaseManager для C10A с дополнительными таблицами
    /// </summary>
    public class C10DatabaseManager : DatabaseManager
    {
        /// <summary>
        /// Passes the path unchanged to the base class and creates nothing; InitializeDatabase has
        /// to be called before the C10 tables are used.
        /// </summary>
        public C10DatabaseManager(string dbPath) : base(dbPath)
        {
        }

        /// <summary>
        /// Инициализировать БД с дополнительными таблицами для C10A
        /// </summary>
        public new void InitializeDatabase()
        {
            // This method is declared with new, not override, so it runs only when called through
            // a C10DatabaseManager reference; a call through a DatabaseManager reference runs the
            // base version alone and skips the C10 tables.
            base.InitializeDatabase(); // Создать базовые таблицы

            using (var connection = GetConnection())
            {
                // The C10 statements run on the same connection that this using block disposes
                // when they finish.
                CreateC10Tables(connection);
            }
        }

        /// <summary>
        /// c10_orders is created before its indexes and before c10_order_tests, whose foreign key
        /// names it. urit_id is INTEGER PRIMARY KEY, so in SQLite it aliases the rowid and must be
        /// unique for each order.
        /// </summary>
        private void CreateC10Tables(SQLiteConnection connection)
        {
            // Таблица orders с uritId (INTEGER = hex как число)
            var createOrdersTable = @"
                CREATE TABLE IF NOT EXISTS c10_orders (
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

            // None of these indexes is unique, so several orders may share a uuid; added_at is
            // indexed in descending order for newest-first listings.
            var createOrdersUuidIndex = @"
                CREATE INDEX IF NOT EXISTS idx_c10_orders_uuid 
                    ON c10_orders(uuid);";

            var createOrdersStatusIndex = @"
                CREATE INDEX IF NOT EXISTS idx_c10_orders_status 
                    ON c10_orders(status);";

            var createOrdersAddedAtIndex = @"
                CREATE INDEX IF NOT EXISTS idx_c10_orders_added_at 
                    ON c10_orders(added_at DESC);";

            // Таблица тестов заказа C10A
            var createOrderTestsTable = @"
                CREATE TABLE IF NOT EXISTS c10_order_tests (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    urit_id INTEGER NOT NULL,
                    test_code TEXT NOT NULL,
                    sequence_number INTEGER,
                    FOREIGN KEY (urit_id) REFERENCES c10_orders(urit_id) ON DELETE CASCADE
                );";

            // Метаданные к существующей таблице analysis_results
            var createResultMetadataTable = @"
                CREATE TABLE IF NOT EXISTS c10_result_metadata (
                    analysis_result_id INTEGER PRIMARY KEY,
                    uuid TEXT,
                    urit_id INTEGER,
                    message_control_id TEXT,
                    FOREIGN KEY (analysis_result_id) REFERENCES analysis_results(id) ON DELETE CASCADE
                );";

            // One command object is reused for all six statements in order; if one throws, the
            // earlier ones stay applied because no transaction wraps them. The ON DELETE CASCADE
            // clauses act only on connections where SQLite foreign key enforcement is switched on.
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = createOrdersTable;
                cmd.ExecuteNonQuery();

                cmd.CommandText = createOrdersUuidIndex;
                cmd.ExecuteNonQuery();

                cmd.CommandText = createOrdersStatusIndex;
                cmd.ExecuteNonQuery();

                cmd.CommandText = createOrdersAddedAtIndex;
                cmd.ExecuteNonQuery();

                cmd.CommandText = createOrderTestsTable;
                cmd.ExecuteNonQuery();

                cmd.CommandText = createResultMetadataTable;
                cmd.ExecuteNonQuery();
            }
        }
    }
}
