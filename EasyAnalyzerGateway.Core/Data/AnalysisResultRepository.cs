/*
 * Persists analysis results in SQLite using connections from DatabaseManager. Each result becomes
 * one analysis_results row plus one analysis_result_items row per entry of Results, all written in
 * one transaction, and rows are read back as DTOs. Each public method runs its blocking ADO.NET
 * work through Task.Run and opens and disposes its own connection. Listing returns header rows
 * only, newest first and paged; GetAnalysisResultByIdAsync reads one header and then fills its
 * Items with a second query.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Threading.Tasks;
using EasyAnalyzerGateway.Core.Models;

namespace EasyAnalyzerGateway.Core.Data
{
    /// <summary>
    /// Хранит результат анализа одной строкой и каждое значение из Results отдельной строкой
    /// </summary>
    public class AnalysisResultRepository : IAnalysisResultRepository
    {
        /// <summary>
        /// Shared by both header queries; ReadResult reads these columns by name, so the two must
        /// change together.
        /// </summary>
        private const string SelectResult =
            "SELECT id, specimen_id, equipment_id, sample_type, received_datetime, raw_data, sent_datetime, hl7_message, ack_response FROM analysis_results";

        private readonly DatabaseManager _databaseManager;

        public AnalysisResultRepository(DatabaseManager databaseManager)
        {
            _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));
        }

        public Task<int> SaveAnalysisResultAsync(AnalysisResult result, SendResult sendResult, string equipmentId, string rawData = null, string hl7Message = null, string ackResponse = null)
        {
            return Task.Run(() =>
            {
                // If any insert throws, the transaction is disposed without Commit and rolled
                // back, so no header row is left without its items.
                using (var connection = _databaseManager.GetConnection())
                using (var transaction = connection.BeginTransaction())
                {
                    int id;
                    // last_insert_rowid, run in the same command and connection, returns the id of
                    // the header row just inserted, which becomes the items' foreign key.
                    using (var command = new SQLiteCommand(@"
                        INSERT INTO analysis_results
                            (specimen_id, equipment_id, sample_type, received_datetime, raw_data, sent_datetime, hl7_message, ack_response)
                        VALUES (@specimen_id, @equipment_id, @sample_type, @received_datetime, @raw_data, @sent_datetime, @hl7_message, @ack_response);
                        SELECT last_insert_rowid();", connection, transaction))
                    {
                        command.Parameters.AddWithValue("@specimen_id", result.SpecimenId);
                        command.Parameters.AddWithValue("@equipment_id", equipmentId);
                        command.Parameters.AddWithValue("@sample_type", result.SampleType);
                        // An unset AnalysisDateTime (the DateTime default) is stored as the
                        // current local time, so received_datetime always gets a value.
                        command.Parameters.AddWithValue("@received_datetime", result.AnalysisDateTime == default ? DateTime.Now : result.AnalysisDateTime);
                        command.Parameters.AddWithValue("@raw_data", rawData);
                        // Set only when the send succeeded; a failed or missing sendResult stores
                        // NULL, which ReadResult maps back to a null SentDateTime.
                        command.Parameters.AddWithValue("@sent_datetime", sendResult != null && sendResult.Success ? (object)DateTime.Now : DBNull.Value);
                        command.Parameters.AddWithValue("@hl7_message", hl7Message);
                        // An explicit ackResponse takes precedence over the raw ACK kept in
                        // sendResult.
                        command.Parameters.AddWithValue("@ack_response", ackResponse ?? sendResult?.RawAck);
                        id = Convert.ToInt32(command.ExecuteScalar());
                    }

                    // Numbers items from 1 in the enumeration order of Results; for example, two
                    // entries get 1 and 2, and the item query sorts by this number.
                    int sequence = 1;
                    // When Results is null, only the header row is saved.
                    foreach (var item in result.Results ?? new Dictionary<string, string>())
                    {
                        using (var command = new SQLiteCommand(@"
                            INSERT INTO analysis_result_items (analysis_result_id, analyte_code, analyte_value, sequence_number)
                            VALUES (@analysis_result_id, @analyte_code, @analyte_value, @sequence_number);", connection, transaction))
                        {
                            command.Parameters.AddWithValue("@analysis_result_id", id);
                            command.Parameters.AddWithValue("@analyte_code", item.Key);
                            command.Parameters.AddWithValue("@analyte_value", item.Value);
                            command.Parameters.AddWithValue("@sequence_number", sequence++);
                            command.ExecuteNonQuery();
                        }
                    }

                    transaction.Commit();
                    return id;
                }
            });
        }

        public Task<List<AnalysisResultDto>> GetAnalysisResultsAsync(int page, int pageSize)
        {
            return Task.Run(() =>
            {
                var list = new List<AnalysisResultDto>();
                // Ties in received_datetime are ordered by id, newest insert first, so pages keep
                // a stable order.
                using (var connection = _databaseManager.GetConnection())
                using (var command = new SQLiteCommand(SelectResult + " ORDER BY received_datetime DESC, id DESC LIMIT @limit OFFSET @offset;", connection))
                {
                    command.Parameters.AddWithValue("@limit", pageSize);
                    // Example: page 3 with pageSize 20 skips 40 rows; page 0 or below is treated
                    // as page 1.
                    command.Parameters.AddWithValue("@offset", Math.Max(0, page - 1) * pageSize);
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            list.Add(ReadResult(reader));
                        }
                    }
                }
                return list;
            });
        }

        public async Task<AnalysisResultDto> GetAnalysisResultByIdAsync(int id)
        {
            // The header and the items are read in two Task.Run calls on two connections, outside
            // any transaction.
            var dto = await Task.Run(() =>
            {
                using (var connection = _databaseManager.GetConnection())
                using (var command = new SQLiteCommand(SelectResult + " WHERE id = @id;", connection))
                {
                    command.Parameters.AddWithValue("@id", id);
                    using (var reader = command.ExecuteReader())
                    {
                        // When no row matches, the method returns null and the items query is
                        // skipped.
                        return reader.Read() ? ReadResult(reader) : null;
                    }
                }
            });
            if (dto != null)
            {
                // Only this method fills Items; GetAnalysisResultsAsync leaves it unset.
                dto.Items = await GetAnalysisResultItemsAsync(id);
            }
            return dto;
        }

        public Task<List<AnalysisResultItemDto>> GetAnalysisResultItemsAsync(int analysisResultId)
        {
            return Task.Run(() =>
            {
                var items = new List<AnalysisResultItemDto>();
                // Items come back in save order; SQLite sorts NULL sequence numbers first, and id
                // breaks ties.
                using (var connection = _databaseManager.GetConnection())
                using (var command = new SQLiteCommand(
                    "SELECT id, analysis_result_id, analyte_code, analyte_value, sequence_number FROM analysis_result_items WHERE analysis_result_id = @id ORDER BY sequence_number, id;", connection))
                {
                    command.Parameters.AddWithValue("@id", analysisResultId);
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            items.Add(new AnalysisResultItemDto
                            {
                                Id = Convert.ToInt32(reader["id"]),
                                AnalysisResultId = Convert.ToInt32(reader["analysis_result_id"]),
                                AnalyteCode = reader["analyte_code"] as string,
                                AnalyteValue = reader["analyte_value"] as string,
                                SequenceNumber = reader["sequence_number"] is DBNull ? (int?)null : Convert.ToInt32(reader["sequence_number"])
                            });
                        }
                    }
                }
                return items;
            });
        }

        /// <summary>
        /// Counts all rows in analysis_results, regardless of paging.
        /// </summary>
        public Task<int> GetTotalCountAsync()
        {
            return Task.Run(() =>
            {
                using (var connection = _databaseManager.GetConnection())
                using (var command = new SQLiteCommand("SELECT COUNT(*) FROM analysis_results;", connection))
                {
                    return Convert.ToInt32(command.ExecuteScalar());
                }
            });
        }

        /// <summary>
        /// Text columns come back as null for NULL via as string. received_datetime must hold a
        /// value, which SaveAnalysisResultAsync always writes, because Convert.ToDateTime does not
        /// accept DBNull.
        /// </summary>
        private static AnalysisResultDto ReadResult(SQLiteDataReader reader)
        {
            return new AnalysisResultDto
            {
                Id = Convert.ToInt32(reader["id"]),
                SpecimenId = reader["specimen_id"] as string,
                EquipmentId = reader["equipment_id"] as string,
                SampleType = reader["sample_type"] as string,
                ReceivedDateTime = Convert.ToDateTime(reader["received_datetime"]),
                RawData = reader["raw_data"] as string,
                SentDateTime = reader["sent_datetime"] is DBNull ? (DateTime?)null : Convert.ToDateTime(reader["sent_datetime"]),
                Hl7Message = reader["hl7_message"] as string,
                AckResponse = reader["ack_response"] as string
            };
        }
    }
}
