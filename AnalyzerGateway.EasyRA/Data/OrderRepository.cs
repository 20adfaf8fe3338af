/*
 * Stores analyzer requests in two SQLite tables: easyra_orders with one row per urit_id, and
 * easyra_order_tests with that order's test codes kept in their original sequence. SaveOrderAsync
 * writes both tables in one transaction, first removing the oldest order once the stored count
 * reaches MAX_DATABASE_RECORDS. The read methods pick order ids and rebuild each full order
 * through GetOrderByUritIdAsync, and UpdateOrderStatusAsync moves an order through NEW, SENT,
 * ACKED or other statuses. Each method opens its own connection from the database manager. Any
 * failure other than a DatabaseException is wrapped into one that carries an error code, the SQL
 * text, the parameters and the database path.
 */
using EasyAnalyzerGateway.Core.Data;
using AnalyzerGateway.EasyRA.Constants;
using AnalyzerGateway.EasyRA.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Threading.Tasks;

namespace AnalyzerGateway.EasyRA.Data
{
    /// <summary>
    /// Репозиторий для работы с заявками в базе данных (RequestPost)
    /// </summary>
    public class OrderRepository : IOrderRepository
    {
        /// <summary>
        /// Supplies connections and the database path reported in every wrapped exception.
        /// </summary>
        private readonly EasyRaDatabaseManager _databaseManager;

        public OrderRepository(EasyRaDatabaseManager databaseManager)
        {
            _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));
            // The tables are created here, before any query can run against them.
            _databaseManager.EnsureOrdersTables();
        }

        /// <summary>
        /// Форматирует параметры SQL команды для логирования
        /// </summary>
        private static string FormatSqlParameters(SQLiteCommand command)
        {
            // Returns "none" when the command has no parameters.
            if (command.Parameters == null || command.Parameters.Count == 0)
                return "none";

            // Builds "name=value" pairs joined by ", ".
            var parameters = new System.Text.StringBuilder();
            foreach (SQLiteParameter param in command.Parameters)
            {
                if (parameters.Length > 0)
                    parameters.Append(", ");
                
                var value = param.Value;
                // Null and DBNull appear as NULL. Strings over 100 characters are cut to their
                // first 100 plus "... (truncated)", so a 250-character HL7 message adds only 100
                // characters to the log text.
                if (value == null || value == DBNull.Value)
                    parameters.Append($"{param.ParameterName}=NULL");
                else if (value is string strValue && strValue.Length > 100)
                    parameters.Append($"{param.ParameterName}='{strValue.Substring(0, 100)}...' (truncated)");
                else
                    parameters.Append($"{param.ParameterName}={value}");
            }
            return parameters.ToString();
        }

        /// <summary>
        /// Сохраняет заявку в базу данных
        /// </summary>
        public async Task SaveOrderAsync(RequestPost order)
        {
            // A null order throws ArgumentNullException before any connection is opened, so it is
            // never wrapped into a DatabaseException.
            if (order == null)
                throw new ArgumentNullException(nameof(order));

            // Filled before the insert runs so the catch block can report the parameters; it stays
            // empty if the failure happens before that point.
            string sqlParams = "";
            using (var connection = _databaseManager.GetConnection())
            {
                // Cleanup, insert, test removal and test inserts commit or roll back together, so
                // a failed save leaves neither a half-written order nor a lost oldest order.
                using (var transaction = connection.BeginTransaction())
                {
                    try
                    {
                        // Очистка базы данных (проверка на 100 заявок и удаление самой ранней)
                        await CleanOldOrdersIfNeededAsync(connection, transaction, order.UritId);

                        // Сохранение основной информации о заявке
                        using (var command = new SQLiteCommand(@"
                INSERT OR REPLACE INTO easyra_orders 
                (urit_id, uuid, version, request_date, name_of_animal, name_of_owner,
                 birth_date, gender, age, weight, status, hl7_message, added_at, updated_at)
                VALUES 
                (@urit_id, @uuid, @version, @request_date, @name_of_animal, @name_of_owner,
                 @birth_date, @gender, @age, @weight, @status, @hl7_message, @added_at, @updated_at);",
                            connection, transaction))
                        {
                            // Null Uuid, Version, RequestDate and names are stored as empty
                            // strings, while the optional demographic fields and the HL7 message
                            // are stored as NULL. Only the NULL columns come back as null when
                            // read.
                            command.Parameters.AddWithValue("@urit_id", order.UritId);
                            command.Parameters.AddWithValue("@uuid", order.Uuid ?? "");
                            command.Parameters.AddWithValue("@version", order.Version ?? "");
                            command.Parameters.AddWithValue("@request_date", order.RequestDate ?? "");
            command.Parameters.AddWithValue("@name_of_animal", order.NameOfAnimal ?? "");
                            command.Parameters.AddWithValue("@name_of_owner", order.NameOfOwner ?? "");
                            command.Parameters.AddWithValue("@birth_date", order.BirthDate ?? (object)DBNull.Value);
                            command.Parameters.AddWithValue("@gender", order.Gender ?? (object)DBNull.Value);
                            command.Parameters.AddWithValue("@age", order.Age ?? (object)DBNull.Value);
                            command.Parameters.AddWithValue("@weight", order.Weight ?? (object)DBNull.Value);
            // Every save resets the status to NEW, so saving an order again makes
            // GetNewOrdersAsync return it again.
            command.Parameters.AddWithValue("@status", "NEW");
        
            command.Parameters.AddWithValue("@hl7_message", order.Hl7Message ?? (object)DBNull.Value);
                            // added_at is overwritten on each save, so a re-saved order becomes
                            // the newest for both the cleanup order and the paging order.
                            command.Parameters.AddWithValue("@added_at", DateTime.Now);
                            command.Parameters.AddWithValue("@updated_at", DateTime.Now);
                            
                            // Formatted before execution so the parameters are available to the
                            // catch block even if the execute call throws.
                            sqlParams = FormatSqlParameters(command);
                            // The synchronous ADO.NET call runs on a thread-pool thread through
                            // Task.Run.
                            await Task.Run(() => command.ExecuteNonQuery());
                        }

                        // Удаление старых данных о запрашиваемых тестах (на случай обновления)
                        using (var deleteCommand = new SQLiteCommand(
                            "DELETE FROM easyra_order_tests WHERE urit_id = @urit_id;",
                            connection, transaction))
                        {
                            // Existing test rows for this urit_id are cleared first, so saving
                            // again replaces the list instead of appending duplicates.
                            deleteCommand.Parameters.AddWithValue("@urit_id", order.UritId);
                            await Task.Run(() => deleteCommand.ExecuteNonQuery());
                        }

                        // Сохранение списка запрашиваемых тестов
                        if (order.ResearchRequest != null && order.ResearchRequest.Count > 0)
                        {
                            // Numbering starts at 1 and follows the list order, so ["A","B","C"]
                            // is stored with sequence 1, 2 and 3, and GetOrderByUritIdAsync reads
                            // it back in that order.
                            int sequence = 1;
                            foreach (var testCode in order.ResearchRequest)
                            {
                                using (var testCommand = new SQLiteCommand(@"
                            INSERT INTO easyra_order_tests (urit_id, test_code, sequence_number)
                            VALUES (@urit_id, @test_code, @sequence_number);",
                                    connection, transaction))
                                {
                                    testCommand.Parameters.AddWithValue("@urit_id", order.UritId);
                                    testCommand.Parameters.AddWithValue("@test_code", testCode);
                                    testCommand.Parameters.AddWithValue("@sequence_number", sequence);
                                    await Task.Run(() => testCommand.ExecuteNonQuery());
                                    sequence++;
                                }
                            }
                        }

                        // Reached only after every step succeeded.
                        transaction.Commit();
                    }
                    catch (DatabaseException)
                    {
                        // Переиздаем DatabaseException без изменений
                        transaction.Rollback();
                        // A DatabaseException from the cleanup step keeps its own code, SQL and
                        // parameters; only the rollback is added.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        transaction.Rollback();
                        // Any other failure becomes RAErr017. The reported SQL is always the main
                        // insert, even if the test delete or test insert failed. sqlParams holds
                        // the main insert's parameters, or is empty if the failure came before
                        // them.
                        throw new DatabaseException(
                            "RAErr017",
                            $"DB error while saving order. uritId={order.UritId}, uuid={order.Uuid ?? "null"}",
                            @"
                INSERT OR REPLACE INTO easyra_orders 
                (urit_id, uuid, version, request_date, name_of_animal, name_of_owner,
                 birth_date, gender, age, weight, status, hl7_message, added_at, updated_at)
                VALUES 
                (@urit_id, @uuid, @version, @request_date, @name_of_animal, @name_of_owner,
                 @birth_date, @gender, @age, @weight, @status, @hl7_message, @added_at, @updated_at);",
                            sqlParams,
                            _databaseManager.DatabasePath,
                            ex);
                    }
                }
            }
        }

        /// <summary>
        /// Получает заявку по URIT_ID
        /// </summary>
        public async Task<RequestPost> GetOrderByUritIdAsync(long uritId)
        {
            try
            {
                using (var connection = _databaseManager.GetConnection())
                {
                    using (var command = new SQLiteCommand(@"
                        SELECT urit_id, uuid, version, request_date, name_of_animal, name_of_owner,
                               birth_date, gender, age, weight, status, hl7_message
                        FROM easyra_orders
                        WHERE urit_id = @urit_id;", connection))
                    {
                        command.Parameters.AddWithValue("@urit_id", uritId);
                        
                        // The reader is opened on a thread-pool thread and then advanced with
                        // ReadAsync.
                        using (var reader = await Task.Run(() => command.ExecuteReader()))
                        {
                            if (await reader.ReadAsync())
                            {
                                // NULL columns map to null, except Status, which defaults to
                                // "NEW". ResearchRequest starts empty and is filled by the second
                                // query.
                                var order = new RequestPost
                                {
                                    UritId = reader.GetInt64(0),
                                    Uuid = reader.IsDBNull(1) ? null : reader.GetString(1),
                                    Version = reader.IsDBNull(2) ? null : reader.GetString(2),
                                    RequestDate = reader.IsDBNull(3) ? null : reader.GetString(3),
                                    NameOfAnimal = reader.IsDBNull(4) ? null : reader.GetString(4),
                                    NameOfOwner = reader.IsDBNull(5) ? null : reader.GetString(5),
                                    BirthDate = reader.IsDBNull(6) ? null : reader.GetString(6),
                                    Gender = reader.IsDBNull(7) ? null : reader.GetString(7),
                                    Age = reader.IsDBNull(8) ? null : reader.GetString(8),
                                    Weight = reader.IsDBNull(9) ? null : reader.GetString(9),
                                    Status = reader.IsDBNull(10) ? "NEW" : reader.GetString(10),
                                    Hl7Message = reader.IsDBNull(11) ? null : reader.GetString(11),
                                    ResearchRequest = new List<string>()
                                };

                                // Загружаем запрашиваемые тесты
                                using (var testsCommand = new SQLiteCommand(@"
                                    SELECT test_code FROM easyra_order_tests 
                                    WHERE urit_id = @urit_id 
                                    ORDER BY sequence_number ASC;", connection))
                                {
                                    // The second query runs on the same connection while the order
                                    // reader is still open.
                                    testsCommand.Parameters.AddWithValue("@urit_id", uritId);
                                    using (var testsReader = await Task.Run(() => testsCommand.ExecuteReader()))
                                    {
                                        while (await testsReader.ReadAsync())
                                        {
                                            order.ResearchRequest.Add(testsReader.GetString(0));
                                        }
                                    }
                                }

                                // An order with no stored tests is returned with an empty list,
                                // not null.
                                return order;
                            }
                        }
                    }
                }
                // Returns null when no row has this urit_id.
                return null;
            }
            catch (DatabaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // The parameter text is built by hand because the command is not in scope here.
                var sqlParams = $"@urit_id={uritId}";
                throw new DatabaseException(
                    "RAErr018",
                    $"DB error while getting order by uritId. uritId={uritId}",
                    "SELECT urit_id, uuid, version, request_date, name_of_animal, name_of_owner, birth_date, gender, age, weight, status, hl7_message FROM easyra_orders WHERE urit_id = @urit_id;",
                    sqlParams,
                    _databaseManager.DatabasePath,
                    ex);
            }
        }

        /// <summary>
        /// Получает все новые заявки (статус "NEW")
        /// </summary>
        public async Task<List<RequestPost>> GetNewOrdersAsync()
        {
            try
            {
                // Ids of NEW orders are read oldest first by added_at, and each order is then
                // loaded with its own GetOrderByUritIdAsync call. That means one query for the ids
                // plus separate queries and connections for each order.
                var orders = new List<RequestPost>();
                using (var connection = _databaseManager.GetConnection())
                {
                    using (var command = new SQLiteCommand(@"
                        SELECT urit_id FROM easyra_orders
                        WHERE status = @status
                        ORDER BY added_at ASC;", connection))
                    {
                        command.Parameters.AddWithValue("@status", "NEW");
                        using (var reader = await Task.Run(() => command.ExecuteReader()))
                        {
                            while (await reader.ReadAsync())
                            {
                                long uritId = reader.GetInt64(0);
                                // The nested call opens a separate connection while this reader is
                                // still open.
                                var order = await GetOrderByUritIdAsync(uritId);
                                // Skips an id whose row vanished between the id query and the
                                // load.
                                if (order != null)
                                    orders.Add(order);
                            }
                        }
                    }
                }
                return orders;
            }
            catch (DatabaseException)
            {
                // A DatabaseException from the nested load, code RAErr018, passes through
                // unchanged.
                throw;
            }
            catch (Exception ex)
            {
                var sqlParams = "@status=NEW";
                throw new DatabaseException(
                    "RAErr018",
                    "DB error while getting new orders",
                    "SELECT urit_id FROM easyra_orders WHERE status = @status ORDER BY added_at ASC;",
                    sqlParams,
                    _databaseManager.DatabasePath,
                    ex);
            }
        }

        /// <summary>
        /// Обновляет статус заявки
        /// </summary>
        public async Task UpdateOrderStatusAsync(long uritId, string status, string errorMessage = null)
        {
            try
            {
                using (var connection = _databaseManager.GetConnection())
                {
                    // error_message is always overwritten, so a call without a message clears any
                    // earlier error to NULL.
                    string sql = @"
                        UPDATE easyra_orders 
                        SET status = @status, 
                            updated_at = @updated_at,
                            error_message = @error_message";
                    
                    // Only SENT and ACKED stamp an extra time column. For example,
                    // UpdateOrderStatusAsync(5, "SENT") sets status, updated_at and sent_at, and
                    // clears error_message.
                    if (status == "SENT")
                        sql += ", sent_at = @sent_at";
                    else if (status == "ACKED")
                        sql += ", acked_at = @acked_at";
                    
                    // The WHERE clause is appended last, after any optional column.
                    sql += " WHERE urit_id = @urit_id;";

                    using (var command = new SQLiteCommand(sql, connection))
                    {
                        command.Parameters.AddWithValue("@status", status);
                        command.Parameters.AddWithValue("@updated_at", DateTime.Now);
                        command.Parameters.AddWithValue("@error_message", errorMessage ?? (object)DBNull.Value);
                        command.Parameters.AddWithValue("@urit_id", uritId);
                        
                        // These parameters must match the placeholders appended above, so the two
                        // status checks have to stay in step.
                        if (status == "SENT")
                            command.Parameters.AddWithValue("@sent_at", DateTime.Now);
                        else if (status == "ACKED")
                            command.Parameters.AddWithValue("@acked_at", DateTime.Now);

                        // The affected-row count is ignored, so an unknown uritId completes
                        // without error.
                        await Task.Run(() => command.ExecuteNonQuery());
                    }
                }
            }
            catch (DatabaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // The reported SQL leaves out the optional sent_at or acked_at column.
                var sqlParams = $"@urit_id={uritId}, @status={status}, @error_message={errorMessage ?? "null"}";
                throw new DatabaseException(
                    "RAErr019",
                    $"DB error while updating order status. uritId={uritId}, status={status}",
                    "UPDATE easyra_orders SET status = @status, updated_at = @updated_at, error_message = @error_message WHERE urit_id = @urit_id;",
                    sqlParams,
                    _databaseManager.DatabasePath,
                    ex);
            }
        }

        /// <summary>
        /// Получает статистику по заявкам
        /// </summary>
        public async Task<OrderStatistics> GetStatisticsAsync()
        {
            try
            {
                using (var connection = _databaseManager.GetConnection())
                {
                    // Returns one aggregate row. On an empty table SUM yields NULL, which the
                    // reader maps to 0 below. Rows with a status outside these four count only
                    // toward Total.
                    using (var command = new SQLiteCommand(@"
                        SELECT 
                            COUNT(*) as total,
                            SUM(CASE WHEN status = @new THEN 1 ELSE 0 END) as new_count,
                            SUM(CASE WHEN status = @sent THEN 1 ELSE 0 END) as sent_count,
                            SUM(CASE WHEN status = @acked THEN 1 ELSE 0 END) as acked_count,
                            SUM(CASE WHEN status = @error THEN 1 ELSE 0 END) as error_count
                        FROM easyra_orders;", connection))
                    {
                        command.Parameters.AddWithValue("@new", "NEW");
                        command.Parameters.AddWithValue("@sent", "SENT");
                        command.Parameters.AddWithValue("@acked", "ACKED");
                        command.Parameters.AddWithValue("@error", "ERROR");

                        using (var reader = await Task.Run(() => command.ExecuteReader()))
                        {
                            if (await reader.ReadAsync())
                            {
                                return new OrderStatistics
                                {
                                    Total = reader.GetInt32(0),
                                    New = reader.IsDBNull(1) ? 0 : reader.GetInt32(1),
                                    Sent = reader.IsDBNull(2) ? 0 : reader.GetInt32(2),
                                    Acked = reader.IsDBNull(3) ? 0 : reader.GetInt32(3),
                                    Error = reader.IsDBNull(4) ? 0 : reader.GetInt32(4)
                                };
                            }
                        }
                    }
                }
                // Returned only if the aggregate query yields no row.
                return new OrderStatistics();
            }
            catch (DatabaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // The reported SQL is an abbreviated form of the query that ran.
                throw new DatabaseException(
                    "RAErr018",
                    "DB error while getting order statistics",
                    @"SELECT COUNT(*), SUM(CASE WHEN status='NEW' THEN 1 ELSE 0 END), ... FROM easyra_orders;",
                    "none",
                    _databaseManager.DatabasePath,
                    ex);
            }
        }

        /// <summary>
        /// Получает все заявки с пагинацией
        /// </summary>
        public async Task<List<RequestPost>> GetAllOrdersAsync(int page, int pageSize)
        {
            try
            {
                // Page numbers are 1-based and results are newest first; page 3 with pageSize 20
                // gives offset 40, rows 41 to 60.
                var orders = new List<RequestPost>();
                using (var connection = _databaseManager.GetConnection())
                {
                    string sql = @"
                        SELECT urit_id FROM easyra_orders
                        ORDER BY added_at DESC
                        LIMIT @pageSize OFFSET @offset;";

                    // Page 0 or below gives a negative offset.
                    int offset = (page - 1) * pageSize;

                    using (var command = new SQLiteCommand(sql, connection))
                    {
                        command.Parameters.AddWithValue("@pageSize", pageSize);
                        command.Parameters.AddWithValue("@offset", offset);

                        using (var reader = await Task.Run(() => command.ExecuteReader()))
                        {
                            while (await reader.ReadAsync())
                            {
                                long uritId = reader.GetInt64(0);
                                // Each order on the page is loaded with its own query and
                                // connection, in the page order.
                                var order = await GetOrderByUritIdAsync(uritId);
                                if (order != null)
                                    orders.Add(order);
                            }
                        }
                    }
                }
                return orders;
            }
            catch (DatabaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // The offset is recomputed here because the local value is out of scope in the
                // catch block.
                var sqlParams = $"@pageSize={pageSize}, @offset={(page - 1) * pageSize}";
                throw new DatabaseException(
                    "RAErr018",
                    $"DB error while getting all orders. page={page}, pageSize={pageSize}",
          @"SELECT urit_id FROM easyra_orders ORDER BY added_at DESC LIMIT @pageSize OFFSET @offset;",
             sqlParams,
       _databaseManager.DatabasePath,
        ex);
            }
     }

   /// <summary>
   /// Получает общее количество заявок
   /// </summary>
      public async Task<int> GetTotalOrdersCountAsync()
        {
            try
            {
                using (var connection = _databaseManager.GetConnection())
                {
                 using (var command = new SQLiteCommand(
              "SELECT COUNT(*) FROM easyra_orders;",
                   connection))
                    {
    // A null scalar is treated as zero orders.
    var result = await Task.Run(() => command.ExecuteScalar());
         return result != null ? Convert.ToInt32(result) : 0;
                    }
                }
            }
            catch (DatabaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new DatabaseException(
                    "RAErr018",
                    "DB error while getting total orders count",
    @"SELECT COUNT(*) FROM easyra_orders;",
              "none",
           _databaseManager.DatabasePath,
          ex);
            }
        }

        /// <summary>
        /// Очистка базы данных: если заявок больше или равно 100, удаляет самую раннюю
        /// </summary>
        private async Task CleanOldOrdersIfNeededAsync(SQLiteConnection connection, SQLiteTransaction transaction, long uritId)
        {
            // Runs inside the caller's transaction. When the other orders already number
            // MAX_DATABASE_RECORDS or more, the single oldest by added_at is removed. With a limit
            // of N and N other orders stored, saving leaves N rows after the insert. Only one row
            // is removed per save.
            try
            {
                // Проверяем количество заявок
                int count;
                using (var countCommand = new SQLiteCommand("SELECT COUNT(*) FROM easyra_orders WHERE urit_id <> @urit_id;", connection, transaction))
                {
                    // Runs inside the caller's transaction, so the count sees the same state the
                    // insert will write into; the saved order's own row is not counted, as its
                    // replace adds no row.
                    countCommand.Parameters.AddWithValue("@urit_id", uritId);
                    // COUNT(*) comes back as a 64-bit integer and is narrowed to int.
                    count = await Task.Run(() => Convert.ToInt32(countCommand.ExecuteScalar()));
                }

                // Если заявок больше или равно 100, удаляем самую раннюю
                if (count >= EasyRaConstants.MAX_DATABASE_RECORDS)
                {
                    // Удаляем связанные тесты
                    using (var deleteTestsCommand = new SQLiteCommand(@"
                        DELETE FROM easyra_order_tests 
                        WHERE urit_id = (
                            SELECT urit_id FROM easyra_orders 
                            ORDER BY added_at ASC 
                            LIMIT 1
                        );", connection, transaction))
                    {
                        // The tests must be deleted while the order row still exists, because the
                        // subquery finds the oldest urit_id in easyra_orders. Reversing the two
                        // deletes would point this subquery at the next-oldest order.
                        await Task.Run(() => deleteTestsCommand.ExecuteNonQuery());
                    }

                    // Удаляем основную запись
                    using (var deleteOrderCommand = new SQLiteCommand(@"
                        DELETE FROM easyra_orders 
                        WHERE urit_id = (
                            SELECT urit_id FROM easyra_orders 
                            ORDER BY added_at ASC 
                            LIMIT 1
                        );", connection, transaction))
                    {
                        // The subquery does not exclude the order being saved, so if that order is
                        // the oldest, its own row is the one removed before it is written again.
                        await Task.Run(() => deleteOrderCommand.ExecuteNonQuery());
                    }
                }
            }
            catch (DatabaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Wrapped as RAErr017. SaveOrderAsync's first catch rethrows it unchanged after
                // rolling back.
                throw new DatabaseException(
                    "RAErr017",
                    "DB error while cleaning old orders",
                    @"SELECT COUNT(*) FROM easyra_orders WHERE urit_id <> @urit_id; DELETE FROM easyra_orders WHERE urit_id = (SELECT urit_id FROM easyra_orders ORDER BY added_at ASC LIMIT 1);",
                    $"@urit_id={uritId}",
                    _databaseManager.DatabasePath,
                    ex);
            }
        }
    }
}
