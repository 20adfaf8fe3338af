/*
 * Stores C10 orders in SQLite: one c10_orders row per urit_id, with that order's test codes in
 * c10_order_tests, numbered by sequence_number. Each public method hands
 * C10DatabaseManager.ExecuteAsync an error code, a message, a text copy of its SQL and parameters,
 * and a lambda that does the work on the connection it is given. All reads share the SelectOrder
 * column list and go through ReadOrders, which fills in each order's tests in a second pass.
 * Saving always sets status to NEW, and UpdateOrderStatusAsync and GetStatisticsAsync give SENT,
 * ACKED and ERROR their meaning.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Threading.Tasks;
using AnalyzerGateway.C10.Constants;
using AnalyzerGateway.C10.Models;

namespace AnalyzerGateway.C10.Data
{
    /// <summary>
    /// Репозиторий заказов C10 (таблицы c10_orders и c10_order_tests)
    /// </summary>
    public class OrderRepository : IOrderRepository
    {
        /// <summary>
        /// ReadOrders reads these columns by position, 0 for urit_id through 11 for hl7_message, so
        /// reordering or inserting a column here shifts every reader index. Callers append
        /// conditions that begin with a space.
        /// </summary>
        private const string SelectOrder = @"
            SELECT urit_id, uuid, version, request_date, name_of_animal, name_of_owner,
                   birth_date, gender, age, weight, status, hl7_message
            FROM c10_orders";

        private readonly C10DatabaseManager _databaseManager;

        public OrderRepository(C10DatabaseManager databaseManager)
        {
            // A null manager is rejected here, so no later call has to check for it.
            _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));
        }

        /// <summary>
        /// Сохраняет заказ (повторное сохранение заменяет его и снова ставит статус NEW)
        /// </summary>
        public Task SaveOrderAsync(RequestPost order)
        {
            // The method is not async, so a null order throws at the call itself rather than from
            // the returned task.
            if (order == null)
                throw new ArgumentNullException(nameof(order));

            // On a conflict with an existing row, SQLite removes that row and inserts this one, so
            // a re-saved order also gets a fresh added_at and moves to the newest end of the
            // eviction order.
            const string sql = @"
                INSERT OR REPLACE INTO c10_orders
                (urit_id, uuid, version, request_date, name_of_animal, name_of_owner,
                 birth_date, gender, age, weight, status, hl7_message, added_at, updated_at)
                VALUES
                (@urit_id, @uuid, @version, @request_date, @name_of_animal, @name_of_owner,
                 @birth_date, @gender, @age, @weight, @status, @hl7_message, @added_at, @updated_at);";
            return _databaseManager.ExecuteAsync("CORErr001", $"DB error while saving order. uritId={order.UritId}, uuid={order.Uuid ?? "null"}",
                sql, $"@urit_id={order.UritId}, @uuid={order.Uuid}", connection =>
                {
                    // Eviction, upsert, test cleanup and test inserts commit together. If any step
                    // throws, Commit is skipped and disposing the uncommitted transaction rolls
                    // all of them back.
                    using (var transaction = connection.BeginTransaction())
                    {
                        // Лимит записей: при MAX_DATABASE_RECORDS заказах удаляется самый ранний (тесты - каскадно)
                        connection.Execute(@"
                            DELETE FROM c10_orders
                            WHERE (SELECT COUNT(*) FROM c10_orders) >= @max
                              AND urit_id = (SELECT urit_id FROM c10_orders ORDER BY added_at ASC LIMIT 1);",
                            ("@max", C10Constants.MAX_DATABASE_RECORDS));
                        // With a limit of 1000 and 1000 rows stored, the delete above removes the
                        // oldest order first, so this insert leaves the count at 1000. Null text
                        // fields up to name_of_owner are stored as empty strings; the later fields
                        // are passed as they are.
                        connection.Execute(sql,
                            ("@urit_id", order.UritId), ("@uuid", order.Uuid ?? ""), ("@version", order.Version ?? ""),
                            ("@request_date", order.RequestDate ?? ""), ("@name_of_animal", order.NameOfAnimal ?? ""),
                            ("@name_of_owner", order.NameOfOwner ?? ""), ("@birth_date", order.BirthDate), ("@gender", order.Gender),
                            ("@age", order.Age), ("@weight", order.Weight), ("@status", "NEW"), ("@hl7_message", order.Hl7Message),
                            ("@added_at", DateTime.Now), ("@updated_at", DateTime.Now));
                        // Clearing the old codes first keeps a re-save from mixing the old and new
                        // test lists.
                        connection.Execute("DELETE FROM c10_order_tests WHERE urit_id = @urit_id;", ("@urit_id", order.UritId));
                        // Numbers follow list order, so tests A, B, C get 1, 2, 3, and ReadOrders
                        // returns them in that same order.
                        int sequence = 1;
                        // A null test list saves the order with no test rows.
                        foreach (var testCode in order.ResearchRequest ?? new List<string>())
                        {
                            connection.Execute(@"
                                INSERT INTO c10_order_tests (urit_id, test_code, sequence_number)
                                VALUES (@urit_id, @test_code, @sequence_number);",
                                ("@urit_id", order.UritId), ("@test_code", testCode), ("@sequence_number", sequence++));
                        }
                        transaction.Commit();
                        // ExecuteAsync needs a value from the lambda; callers of this method only
                        // receive a plain Task.
                        return 0;
                    }
                });
        }

        public Task<RequestPost?> GetOrderByUritIdAsync(long uritId)
        {
            // Returns null when no row has this urit_id.
            return _databaseManager.ExecuteAsync("CORErr002", $"DB error while getting order by uritId. uritId={uritId}",
                SelectOrder + " WHERE urit_id = @urit_id;", $"@urit_id={uritId}",
                connection => ReadOrders(connection, " WHERE urit_id = @urit_id;", ("@urit_id", uritId)).FirstOrDefault());
        }

        public Task<RequestPost?> GetOrderByUuidAsync(string uuid)
        {
            // If several orders share the uuid, only the one added most recently is returned.
            return _databaseManager.ExecuteAsync("CORErr002", $"DB error while getting order by uuid. uuid={uuid ?? "null"}",
                SelectOrder + " WHERE uuid = @uuid;", $"@uuid={uuid}",
                connection => ReadOrders(connection, " WHERE uuid = @uuid ORDER BY added_at DESC LIMIT 1;", ("@uuid", uuid)).FirstOrDefault());
        }

        public Task<List<RequestPost>> GetNewOrdersAsync()
        {
            // Oldest first, so pending orders come back in the order they were saved.
            return _databaseManager.ExecuteAsync("CORErr002", "DB error while getting new orders",
                SelectOrder + " WHERE status = @status ORDER BY added_at ASC;", "@status=NEW",
                connection => ReadOrders(connection, " WHERE status = @status ORDER BY added_at ASC;", ("@status", "NEW")));
        }

        public Task<List<RequestPost>> GetAllOrdersAsync(int page, int pageSize)
        {
            // Page is 1-based: page 1 with size 20 skips 0 rows, and page 3 skips 40.
            int offset = (page - 1) * pageSize;
            return _databaseManager.ExecuteAsync("CORErr002", $"DB error while getting all orders. page={page}, pageSize={pageSize}",
                SelectOrder + " ORDER BY added_at DESC LIMIT @pageSize OFFSET @offset;", $"@pageSize={pageSize}, @offset={offset}",
                connection => ReadOrders(connection, " ORDER BY added_at DESC LIMIT @pageSize OFFSET @offset;", ("@pageSize", pageSize), ("@offset", offset)));
        }

        public Task<int> GetTotalOrdersCountAsync()
        {
            const string sql = "SELECT COUNT(*) FROM c10_orders;";
            return _databaseManager.ExecuteAsync("CORErr002", "DB error while getting total orders count", sql, "none",
                connection =>
                {
                    int count = 0;
                    connection.Read(sql, reader => count = reader.GetInt32(0));
                    return count;
                });
        }

        /// <summary>
        /// Обновляет статус заказа; SENT и ACKED проставляют своё время (sent_at, acked_at)
        /// </summary>
        public Task UpdateOrderStatusAsync(long uritId, string status, string? errorMessage = null)
        {
            // Only the exact strings SENT and ACKED stamp sent_at or acked_at. Any other status
            // changes only status, updated_at and error_message. error_message is written on every
            // call, so it always holds the last call's argument.
            var sql = "UPDATE c10_orders SET status = @status, updated_at = @now, error_message = @error_message"
                + (status == "SENT" ? ", sent_at = @now" : status == "ACKED" ? ", acked_at = @now" : "")
                + " WHERE urit_id = @urit_id;";
            // A single @now value feeds both updated_at and the stamp column, so the two times are
            // equal.
            return _databaseManager.ExecuteAsync("CORErr003", $"DB error while updating order status. uritId={uritId}, status={status}",
                sql, $"@urit_id={uritId}, @status={status}, @error_message={errorMessage ?? "null"}",
                connection => connection.Execute(sql, ("@status", status), ("@now", DateTime.Now),
                    ("@error_message", errorMessage), ("@urit_id", uritId)));
        }

        /// <summary>
        /// Удаляет заказ (его тесты удаляются каскадно)
        /// </summary>
        public Task DeleteOrderAsync(long uritId)
        {
            const string sql = "DELETE FROM c10_orders WHERE urit_id = @urit_id;";
            // An unknown urit_id matches no row, so nothing is deleted.
            return _databaseManager.ExecuteAsync("CORErr003", $"DB error while deleting order. uritId={uritId}", sql, $"@urit_id={uritId}",
                connection => connection.Execute(sql, ("@urit_id", uritId)));
        }

        public Task<OrderStatistics> GetStatisticsAsync()
        {
            // SUM over an empty table returns NULL, which IFNULL turns into 0 so that GetInt32 can
            // read it. Statuses outside the four are counted only in Total: with 2 NEW, 1 SENT and
            // 1 other row, Total is 4 while New+Sent+Acked+Error is 3.
            const string sql = @"
                SELECT COUNT(*),
                       IFNULL(SUM(CASE WHEN status = @new THEN 1 ELSE 0 END), 0),
                       IFNULL(SUM(CASE WHEN status = @sent THEN 1 ELSE 0 END), 0),
                       IFNULL(SUM(CASE WHEN status = @acked THEN 1 ELSE 0 END), 0),
                       IFNULL(SUM(CASE WHEN status = @error THEN 1 ELSE 0 END), 0)
                FROM c10_orders;";
            return _databaseManager.ExecuteAsync("CORErr002", "DB error while getting order statistics", sql, "none", connection =>
            {
                var statistics = new OrderStatistics();
                connection.Read(sql, reader =>
                {
                    statistics.Total = reader.GetInt32(0);
                    statistics.New = reader.GetInt32(1);
                    statistics.Sent = reader.GetInt32(2);
                    statistics.Acked = reader.GetInt32(3);
                    statistics.Error = reader.GetInt32(4);
                }, ("@new", "NEW"), ("@sent", "SENT"), ("@acked", "ACKED"), ("@error", "ERROR"));
                return statistics;
            });
        }

        /// <summary>
        /// Читает заказы с их тестами (в порядке sequence_number)
        /// </summary>
        private static List<RequestPost> ReadOrders(SQLiteConnection connection, string condition, params (string, object?)[] parameters)
        {
            // Order rows are collected first. Each order's tests are then read afterwards in a
            // separate query, one query per order.
            var orders = new List<RequestPost>();
            // as string turns NULL columns into null, but urit_id is read with GetInt64 and must
            // not be NULL. Each order starts with an empty test list, so an order without tests
            // comes back with an empty list rather than null.
            connection.Read(SelectOrder + condition, reader => orders.Add(new RequestPost
            {
                UritId = reader.GetInt64(0),
                Uuid = reader[1] as string,
                Version = reader[2] as string,
                RequestDate = reader[3] as string,
                NameOfAnimal = reader[4] as string,
                NameOfOwner = reader[5] as string,
                BirthDate = reader[6] as string,
                Gender = reader[7] as string,
                Age = reader[8] as string,
                Weight = reader[9] as string,
                Status = reader[10] as string,
                Hl7Message = reader[11] as string,
                ResearchRequest = new List<string>()
            }), parameters);
            foreach (var order in orders)
            {
                // Ordering by sequence_number restores the list order used when saving.
                connection.Read("SELECT test_code FROM c10_order_tests WHERE urit_id = @urit_id ORDER BY sequence_number;",
                    reader => order.ResearchRequest.Add(reader.GetString(0)), ("@urit_id", order.UritId));
            }
            return orders;
        }
    }
}
