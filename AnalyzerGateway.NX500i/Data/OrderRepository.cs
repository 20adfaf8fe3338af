/*
 * Stores analyzer orders and their ordered test codes in two SQLite tables and reads them back as
 * RequestPost objects. Each public method goes through RunAsync, which opens its own connection on
 * a thread-pool task and rethrows any failure as a DatabaseException carrying an error code,
 * message, SQL text and database path. Command and Execute build parameterized statements for that
 * connection. Reads append a condition to the shared column list in ReadOrdersAsync, which then
 * loads each order's tests in a second pass. Status strings from Nx500iConstants drive saving,
 * updating and the statistics counts.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Threading.Tasks;
using AnalyzerGateway.NX500i.Constants;
using AnalyzerGateway.NX500i.Models;
using AnalyzerGateway.NX500i.Core.Data;

namespace AnalyzerGateway.NX500i.Data
{
    /// <summary>
    /// Репозиторий заданий (nx500i_orders, nx500i_order_tests); статус — строки очереди ("new", "analyzing", ...)
    /// </summary>
    public class OrderRepository : IOrderRepository
    {
        /// <summary>
        /// The trailing space lets ReadOrdersAsync append its condition directly, and the column
        /// names here must match the reader fields read there.
        /// </summary>
        private const string SelectOrder =
            "SELECT urit_id, uuid, version, request_date, name_of_animal, name_of_owner, birth_date, gender, age, weight, status, hl7_message FROM nx500i_orders ";

        private readonly Nx500iDatabaseManager _databaseManager;

        public OrderRepository(Nx500iDatabaseManager databaseManager)
        {
            _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));
        }

        /// <summary>
        /// Сохраняет задание со списком тестов; повторное сохранение того же urit_id заменяет его статусом "new"
        /// </summary>
        public Task SaveOrderAsync(RequestPost order)
        {
            if (order == null)
                throw new ArgumentNullException(nameof(order));

            // INSERT OR REPLACE deletes a conflicting row before inserting, so columns not listed
            // here, such as error_message, sent_at and acked_at, are not carried over from the
            // replaced order, and added_at restarts at the same @now as updated_at.
            const string sql = @"
                INSERT OR REPLACE INTO nx500i_orders
                    (urit_id, uuid, version, request_date, name_of_animal, name_of_owner, birth_date, gender, age, weight, status, hl7_message, added_at, updated_at)
                VALUES (@urit_id, @uuid, @version, @request_date, @name_of_animal, @name_of_owner, @birth_date, @gender, @age, @weight, @status, @hl7_message, @now, @now);";
            return RunAsync("CORErr001", $"DB error while saving order. uritId={order.UritId}, uuid={order.Uuid ?? "null"}", sql, connection =>
            {
                // The order row, the deletion of its old tests and the new test inserts share one
                // transaction, so nothing is applied unless Commit is reached.
                using (var transaction = connection.BeginTransaction())
                {
                    // A null Uuid is stored as an empty string, while other null fields become SQL
                    // NULL through Command.
                    Execute(connection, transaction, sql, ("@urit_id", order.UritId), ("@uuid", order.Uuid ?? ""), ("@version", order.Version),
                        ("@request_date", order.RequestDate), ("@name_of_animal", order.NameOfAnimal), ("@name_of_owner", order.NameOfOwner),
                        ("@birth_date", order.BirthDate), ("@gender", order.Gender), ("@age", order.Age), ("@weight", order.Weight),
                        ("@status", Nx500iConstants.ORDER_STATUS_NEW), ("@hl7_message", order.Hl7Message), ("@now", DateTime.Now));
                    // Old tests are removed first so a resave replaces the list instead of
                    // appending to it.
                    Execute(connection, transaction, "DELETE FROM nx500i_order_tests WHERE urit_id = @urit_id;", ("@urit_id", order.UritId));
                    // Sequence numbers start at 1 in list order, e.g. codes A, B get 1 and 2, and
                    // ReadOrdersAsync sorts by them to restore that order; a null list saves the
                    // order with no tests.
                    var sequence = 1;
                    foreach (var testCode in order.ResearchRequest ?? new List<string>())
                        Execute(connection, transaction, "INSERT INTO nx500i_order_tests (urit_id, test_code, sequence_number) VALUES (@urit_id, @test_code, @sequence);",
                            ("@urit_id", order.UritId), ("@test_code", testCode), ("@sequence", sequence++));
                    transaction.Commit();
                }
                // The value is unused; it only satisfies the generic return type of RunAsync.
                return 0;
            });
        }

        public async Task<RequestPost> GetOrderByUritIdAsync(long uritId)
        {
            // Returns null when no row matches.
            return (await ReadOrdersAsync("WHERE urit_id = @key;", ("@key", uritId))).FirstOrDefault();
        }

        public async Task<RequestPost> GetOrderByUuidAsync(string uuid)
        {
            // If several rows share a uuid, the most recently added one is returned.
            return (await ReadOrdersAsync("WHERE uuid = @key ORDER BY added_at DESC;", ("@key", uuid))).FirstOrDefault();
        }

        public Task<List<RequestPost>> GetNewOrdersAsync()
        {
            // Oldest first, so orders come out in the order they were saved.
            return ReadOrdersAsync("WHERE status = @key ORDER BY added_at ASC;", ("@key", Nx500iConstants.ORDER_STATUS_NEW));
        }

        public Task<List<RequestPost>> GetAllOrdersAsync(int page, int pageSize)
        {
            // Pages count from 1 and anything below 1 is treated as page 1; page 3 with pageSize
            // 20 gives OFFSET 40.
            return ReadOrdersAsync("ORDER BY added_at DESC LIMIT @limit OFFSET @offset;", ("@limit", pageSize), ("@offset", Math.Max(0, page - 1) * pageSize));
        }

        public Task<int> GetTotalOrdersCountAsync()
        {
            const string sql = "SELECT COUNT(*) FROM nx500i_orders;";
            return RunAsync("CORErr002", "DB error while counting orders", sql,
                connection =>
                {
                    // SQLite returns the count as a 64-bit integer, which Convert narrows to int.
                    using (var command = Command(connection, null, sql))
                        return Convert.ToInt32(command.ExecuteScalar());
                });
        }

        /// <summary>
        /// "analyzing" отмечает sent_at, "sent to server" — acked_at
        /// </summary>
        public Task UpdateOrderStatusAsync(long uritId, string status, string errorMessage = null)
        {
            // sent_at is stamped only when the new status is "analyzing" and acked_at only for
            // "sent to server"; other statuses keep those columns. error_message is overwritten on
            // every call, so passing null clears it. An unknown urit_id updates no row and raises
            // no error.
            const string sql = @"
                UPDATE nx500i_orders SET status = @status, updated_at = @now, error_message = @error_message,
                    sent_at = CASE WHEN @status = @analyzing THEN @now ELSE sent_at END,
                    acked_at = CASE WHEN @status = @sent THEN @now ELSE acked_at END
                WHERE urit_id = @urit_id;";
            return RunAsync("CORErr003", $"DB error while updating order status. uritId={uritId}, status={status}", sql,
                connection => Execute(connection, null, sql, ("@status", status), ("@now", DateTime.Now), ("@error_message", errorMessage),
                    ("@analyzing", Nx500iConstants.ORDER_STATUS_ANALYZING), ("@sent", Nx500iConstants.ORDER_STATUS_SENT_TO_SERVER), ("@urit_id", uritId)));
        }

        public Task DeleteOrderAsync(long uritId)
        {
            // Both statements run in one command without an explicit transaction, tests first and
            // then the order; this uses the same error code as the status update.
            const string sql = "DELETE FROM nx500i_order_tests WHERE urit_id = @urit_id; DELETE FROM nx500i_orders WHERE urit_id = @urit_id;";
            return RunAsync("CORErr003", $"DB error while deleting order. uritId={uritId}", sql,
                connection => Execute(connection, null, sql, ("@urit_id", uritId)));
        }

        /// <summary>
        /// New — "new", Sent — "analyzing" и "results received", Acked — "sent to server", Error — "error"
        /// </summary>
        public Task<OrderStatistics> GetStatisticsAsync()
        {
            // On an empty table SUM yields NULL, which COALESCE turns into 0 so the conversions
            // below work; rows with any other status count only toward the total.
            const string sql = @"
                SELECT COUNT(*),
                    COALESCE(SUM(CASE WHEN status = @new THEN 1 ELSE 0 END), 0),
                    COALESCE(SUM(CASE WHEN status IN (@analyzing, @received) THEN 1 ELSE 0 END), 0),
                    COALESCE(SUM(CASE WHEN status = @sent THEN 1 ELSE 0 END), 0),
                    COALESCE(SUM(CASE WHEN status = @error THEN 1 ELSE 0 END), 0)
                FROM nx500i_orders;";
            return RunAsync("CORErr002", "DB error while getting order statistics", sql, connection =>
            {
                using (var command = Command(connection, null, sql, ("@new", Nx500iConstants.ORDER_STATUS_NEW),
                    ("@analyzing", Nx500iConstants.ORDER_STATUS_ANALYZING), ("@received", Nx500iConstants.ORDER_STATUS_RESULTS_RECEIVED),
                    ("@sent", Nx500iConstants.ORDER_STATUS_SENT_TO_SERVER), ("@error", Nx500iConstants.ORDER_STATUS_ERROR)))
                using (var reader = command.ExecuteReader())
                {
                    // An aggregate query without GROUP BY always returns one row, so the result of
                    // Read is not checked.
                    reader.Read();
                    return new OrderStatistics
                    {
                        Total = Convert.ToInt32(reader[0]),
                        New = Convert.ToInt32(reader[1]),
                        Sent = Convert.ToInt32(reader[2]),
                        Acked = Convert.ToInt32(reader[3]),
                        Error = Convert.ToInt32(reader[4])
                    };
                }
            });
        }

        /// <summary>
        /// Задания (с тестами по порядку) по условию
        /// </summary>
        private Task<List<RequestPost>> ReadOrdersAsync(string condition, params (string Name, object Value)[] parameters)
        {
            // Parameters are listed for the error message, e.g. "@key=42".
            var details = string.Join(", ", parameters.Select(p => $"{p.Name}={p.Value}"));
            return RunAsync("CORErr002", $"DB error while reading orders. {details}", SelectOrder + condition, connection =>
            {
                var orders = new List<RequestPost>();
                using (var command = Command(connection, null, SelectOrder + condition, parameters))
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        orders.Add(new RequestPost
                        {
                            UritId = Convert.ToInt64(reader["urit_id"]),
                            Uuid = reader["uuid"] as string,
                            Version = reader["version"] as string,
                            RequestDate = reader["request_date"] as string,
                            NameOfAnimal = reader["name_of_animal"] as string,
                            NameOfOwner = reader["name_of_owner"] as string,
                            BirthDate = reader["birth_date"] as string,
                            Gender = reader["gender"] as string,
                            Age = reader["age"] as string,
                            Weight = reader["weight"] as string,
                            Status = reader["status"] as string,
                            Hl7Message = reader["hl7_message"] as string,
                            ResearchRequest = new List<string>()
                        });
                    }
                }
                // Tests are read only after the order reader is disposed, with one extra query per
                // order on the same connection.
                foreach (var order in orders)
                {
                    using (var command = Command(connection, null, "SELECT test_code FROM nx500i_order_tests WHERE urit_id = @urit_id ORDER BY sequence_number;",
                        ("@urit_id", order.UritId)))
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                            order.ResearchRequest.Add(reader.GetString(0));
                    }
                }
                return orders;
            });
        }

        /// <summary>
        /// Each call gets a new connection that is disposed when work returns. Any exception from
        /// opening it or from work faults the task with a DatabaseException; the SQL is passed
        /// along only for diagnostics.
        /// </summary>
        private Task<T> RunAsync<T>(string errorCode, string message, string sql, Func<SQLiteConnection, T> work)
        {
            return Task.Run(() =>
            {
                try
                {
                    using (var connection = _databaseManager.GetConnection())
                        return work(connection);
                }
                catch (Exception ex)
                {
                    throw new DatabaseException(errorCode, message, sql, null, _databaseManager.DatabasePath, ex);
                }
            });
        }

        private static SQLiteCommand Command(SQLiteConnection connection, SQLiteTransaction transaction, string sql, params (string Name, object Value)[] parameters)
        {
            // The caller owns the returned command and must dispose it; a null parameter value is
            // bound as DBNull so it becomes SQL NULL.
            var command = new SQLiteCommand(sql, connection, transaction);
            foreach (var parameter in parameters)
                command.Parameters.AddWithValue(parameter.Name, parameter.Value ?? DBNull.Value);
            return command;
        }

        private static int Execute(SQLiteConnection connection, SQLiteTransaction transaction, string sql, params (string Name, object Value)[] parameters)
        {
            // Returns the affected-row count, which the callers in this class ignore.
            using (var command = Command(connection, transaction, sql, parameters))
                return command.ExecuteNonQuery();
        }
    }
}
