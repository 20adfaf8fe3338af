/*
 * Stores results received from the analyzer in the shared analysis_results store and keeps a side
 * row of identifiers in nx500i_result_metadata. A parsed message is flattened into a
 * test-code-to-value map and wrapped in an OulR22Result. That goes to the OUL_R22 overload, which
 * builds an AnalysisResult and an accepted SendResult, saves them through the base repository,
 * then writes the metadata row keyed by the returned result id. When parsing fails,
 * SaveRawDataOnParseErrorAsync writes the raw text directly inside a transaction, first removing
 * the oldest row once the record limit is reached. Other failures are wrapped in DatabaseException
 * with a code, the SQL, formatted parameters and the database path.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Threading.Tasks;
using AnalyzerGateway.NX500i.Constants;
using AnalyzerGateway.NX500i.Core.Data;
using AnalyzerGateway.NX500i.Core.Models;
using AnalyzerGateway.NX500i.Hl7;
using AnalyzerGateway.NX500i.Protocol;

namespace AnalyzerGateway.NX500i.Data
{
    /// <summary>
    /// Result repository for PrideTra
    /// Converts Nx500iAnalysisMessage and OulR22Result to AnalysisResult and saves to database
    /// </summary>
    public class Nx500iResultRepository
    {
        /// <summary>
        /// Performs the main analysis_results insert for parsed results; this class adds only the
        /// metadata and parse-error paths around it.
        /// </summary>
        private readonly IAnalysisResultRepository _baseRepository;
        /// <summary>
        /// Supplies new connections for the direct SQL here, and the database path quoted in every
        /// DatabaseException.
        /// </summary>
        private readonly DatabaseManager _databaseManager;

        public Nx500iResultRepository(IAnalysisResultRepository baseRepository, DatabaseManager databaseManager)
        {
            _baseRepository = baseRepository ?? throw new ArgumentNullException(nameof(baseRepository));
            _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));
        }
        
        /// <summary>
        /// Formats SQL parameters for detailed error logging
        /// </summary>
        private string FormatSqlParameters(SQLiteCommand command)
        {
            // Renders parameters as name=value pairs joined by commas. Null and DBNull print as
            // NULL, and a string over 100 characters is cut to its first 100 followed by ...'
            // (truncated). For example, a 250-character HL7 text shows as its first 100 characters
            // plus that marker.
            if (command.Parameters == null || command.Parameters.Count == 0)
                return "none";
            
            var sb = new System.Text.StringBuilder();
            foreach (SQLiteParameter param in command.Parameters)
            {
                if (sb.Length > 0)
                    sb.Append(", ");
                
                var value = param.Value;
                if (value == null || value == DBNull.Value)
                {
                    sb.Append($"{param.ParameterName}=NULL");
                }
                else if (value is string str && str.Length > 100)
                {
                    sb.Append($"{param.ParameterName}='{str.Substring(0, 100)}...' (truncated)");
                }
                else
                {
                    sb.Append($"{param.ParameterName}={value}");
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Saves PrideTra analysis result to database
        /// </summary>
        public async Task<int> SaveNx500iResultAsync(Nx500iAnalysisMessage message, long uritId, string equipmentId, byte[] rawFrame, byte[] hl7Message)
        {
            // Uuid becomes the urit id as text when it is positive, otherwise the message's
            // SampleId; for example, uritId 42 gives "42" and uritId 0 falls back to SampleId. The
            // message control id is read from the HL7 bytes after the MLLP wrapper is removed. The
            // HL7 bytes are preferred over rawFrame as the stored raw message, and no ACK bytes
            // are passed on.
            if (message == null)
                throw new ArgumentNullException(nameof(message));
                
            // Extract test results
            var results = new System.Collections.Generic.Dictionary<string, string>();
            foreach (var test in message.Tests)
            {
                if (!string.IsNullOrWhiteSpace(test.TestCode))
                {
                    // Codes are trimmed before use, so " ALT" and "ALT" collide and the later
                    // value wins. Blank codes are dropped, and a null value is stored as an empty
                    // string.
                    results[test.TestCode.Trim()] = test.Value ?? string.Empty;
                }
            }

            // Create OulResult for universal method
            var oulResult = new OulR22Result
            {
                Uuid = uritId > 0 ? uritId.ToString() : message.SampleId,
                UritId = uritId,
                Results = results,
                MessageControlId = Nx500iHl7Helper.ExtractMessageId(Nx500iHl7Helper.RemoveMllpWrapper(hl7Message))
            };
            
            // Use universal method
            return await SaveNx500iResultAsync(oulResult, equipmentId, hl7Message ?? rawFrame, null);
        }

        /// <summary>
        /// Saves PrideTra analysis result to database (universal method for OUL_R22)
        /// </summary>
        public async Task<int> SaveNx500iResultAsync(OulR22Result oulResult, string equipmentId, byte[] rawHl7Message, byte[] ackResponse)
        {
            // The record is stamped with the local time of saving, not a time taken from the
            // message, and the sample type is fixed to Serum. The SendResult is always marked
            // accepted. The raw HL7 bytes are decoded as UTF-8 and passed as both the raw-data and
            // the HL7 text arguments.
            if (oulResult == null)
                throw new ArgumentNullException(nameof(oulResult));

            // Create AnalysisResult from OUL_R22
            var analysisResult = new AnalysisResult
            {
                SpecimenId = oulResult.Uuid,
                SampleType = "Serum", // PrideTra - serum
                AnalysisDateTime = DateTime.Now,
                Results = oulResult.Results ?? new System.Collections.Generic.Dictionary<string, string>()
            };

            // Create SendResult for ACK
            var sendResult = new SendResult
            {
                Success = true, // Result received is always successful
                Status = AckStatus.Accept,
                Message = "Result received from analyzer",
                RawAck = ackResponse != null ? System.Text.Encoding.UTF8.GetString(ackResponse) : null,
                AckControlId = oulResult.MessageControlId
            };

            // Save base result
            var resultId = await _baseRepository.SaveAnalysisResultAsync(
                analysisResult,
                sendResult,
                equipmentId,
                rawHl7Message != null ? System.Text.Encoding.UTF8.GetString(rawHl7Message) : null,
                rawHl7Message != null ? System.Text.Encoding.UTF8.GetString(rawHl7Message) : null,
                sendResult.RawAck
            );

            // Save PrideTra-specific data
            await SavePrideTraMetadataAsync(resultId, oulResult);

            // The metadata is written on its own connection after the base save returns. If that
            // write fails, the base row stays, and the caller receives a DatabaseException instead
            // of this id.
            return resultId;
        }

        /// <summary>
        /// Saves raw HL7 data to database on parsing error
        /// </summary>
        /// <param name="rawHl7Message">Raw HL7 message data</param>
        /// <param name="equipmentId">Equipment ID</param>
        /// <param name="parseException">Parsing exception</param>
        /// <returns>ID of saved result record</returns>
        public async Task<int> SaveRawDataOnParseErrorAsync(byte[] rawHl7Message, string equipmentId, Exception parseException)
        {
            // A null or zero-length buffer is rejected before any connection is opened.
            if (rawHl7Message == null || rawHl7Message.Length == 0)
                throw new ArgumentException("Raw HL7 message is empty", nameof(rawHl7Message));

            // The trailing SELECT last_insert_rowid() lets a single ExecuteScalar call both insert
            // and return the new row id.
            var sql = @"
                        INSERT INTO analysis_results 
                            (specimen_id, equipment_id, sample_type, received_datetime, raw_data, 
                             hl7_message, sent_datetime)
                        VALUES 
                            (@specimen_id, @equipment_id, @sample_type, @received_datetime, @raw_data,
                             @hl7_message, NULL);
                        SELECT last_insert_rowid();";

            // Starts empty so the catch block can still report the parameters when the failure
            // happens before they are formatted.
            var sqlParams = "";
            try
            {
                using (var connection = _databaseManager.GetConnection())
                {
                    // The cleanup deletes and the insert share this transaction. If anything
                    // throws before Commit, disposing the transaction discards the deletes along
                    // with the insert.
                    using (var transaction = connection.BeginTransaction())
                    {
                        // Check number of records and clean if needed
                        await CleanOldRecordsIfNeededAsync(connection, transaction);
                        
                        var rawDataString = System.Text.Encoding.UTF8.GetString(rawHl7Message);
                        var errorMessage = parseException != null 
                            ? $"Parse error: {parseException.Message}" 
                            : "Unknown parse error";

                        using (var command = new SQLiteCommand(sql, connection, transaction))
                        {
                            // The specimen id is PARSE_ERROR_ followed by 14 digits of local time
                            // in yyyyMMddHHmmss form. Two failures within the same second
                            // therefore get the same specimen id.
                            command.Parameters.AddWithValue("@specimen_id", $"PARSE_ERROR_{DateTime.Now:yyyyMMddHHmmss}");
                            command.Parameters.AddWithValue("@equipment_id", equipmentId);
                            command.Parameters.AddWithValue("@sample_type", "Unknown");
                            command.Parameters.AddWithValue("@received_datetime", DateTime.Now);
                            // raw_data holds the error text, a blank line and then the message,
                            // while hl7_message holds the message alone.
                            command.Parameters.AddWithValue("@raw_data", $"{errorMessage}\n\n{rawDataString}");
                            command.Parameters.AddWithValue("@hl7_message", rawDataString);

                            // The parameters are formatted before execution so the catch block can
                            // report them if ExecuteScalar throws.
                            sqlParams = FormatSqlParameters(command);
                            var result = await Task.Run(() => command.ExecuteScalar());
                            var resultId = Convert.ToInt32(result);
                            
                            transaction.Commit();
                            return resultId;
                        }
                    }
                }
            }
            catch (DatabaseException)
            {
                // A DatabaseException from the cleanup passes through unchanged, keeping its own
                // code such as CRRErr003 instead of being wrapped as CRRErr001.
                throw;
            }
            catch (Exception ex)
            {
                var dbPath = _databaseManager.DatabasePath;
                var errorMsg = $"DB error while saving raw data on parse error. equipmentId={equipmentId}";
                throw new DatabaseException("CRRErr001", errorMsg, sql, sqlParams, dbPath, ex);
            }
        }

        /// <summary>
        /// Checks number of records and cleans old ones if more than 100
        /// </summary>
        private async Task CleanOldRecordsIfNeededAsync(SQLiteConnection connection, SQLiteTransaction transaction)
        {
            // At most one row is removed per call. With N rows at a limit of N, one delete and one
            // insert leave N rows, so the count stays level rather than dropping below the limit.
            try
            {
                // Check total number of records
                var countSql = "SELECT COUNT(*) FROM analysis_results;";
                int count;
                using (var countCommand = new SQLiteCommand(countSql, connection, transaction))
                {
                    count = await Task.Run(() => Convert.ToInt32(countCommand.ExecuteScalar()));
                }

                if (count >= Nx500iConstants.MAX_DATABASE_RECORDS)
                {
                    // Delete oldest record
                    var selectOldestSql = @"
                        SELECT id FROM analysis_results 
                        ORDER BY received_datetime ASC 
                        LIMIT 1;";
                    
                    int oldestId;
                    // The oldest row is chosen by received_datetime, not by id.
                    using (var selectCommand = new SQLiteCommand(selectOldestSql, connection, transaction))
                    {
                        var result = await Task.Run(() => selectCommand.ExecuteScalar());
                        oldestId = Convert.ToInt32(result);
                    }

                    // Delete PrideTra metadata for record
                    var deleteMetadataSql = "DELETE FROM nx500i_result_metadata WHERE analysis_result_id = @id;";
                    // Rows referencing the chosen id are deleted before the analysis_results row
                    // itself, all inside the caller's transaction.
                    using (var deleteMetadataCommand = new SQLiteCommand(deleteMetadataSql, connection, transaction))
                    {
                        deleteMetadataCommand.Parameters.AddWithValue("@id", oldestId);
                        await Task.Run(() => deleteMetadataCommand.ExecuteNonQuery());
                    }

                    // Delete result items
                    var deleteItemsSql = "DELETE FROM analysis_result_items WHERE analysis_result_id = @id;";
                    using (var deleteItemsCommand = new SQLiteCommand(deleteItemsSql, connection, transaction))
                    {
                        deleteItemsCommand.Parameters.AddWithValue("@id", oldestId);
                        await Task.Run(() => deleteItemsCommand.ExecuteNonQuery());
                    }

                    // Delete main record
                    var deleteResultSql = "DELETE FROM analysis_results WHERE id = @id;";
                    using (var deleteResultCommand = new SQLiteCommand(deleteResultSql, connection, transaction))
                    {
                        deleteResultCommand.Parameters.AddWithValue("@id", oldestId);
                        await Task.Run(() => deleteResultCommand.ExecuteNonQuery());
                    }
                }
            }
            catch (DatabaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // The reported SQL is a fixed summary, not the exact statement that failed, and no
                // parameter values are included.
                var sql = "SELECT COUNT(*) FROM analysis_results; or DELETE FROM analysis_results WHERE id = (SELECT id FROM analysis_results ORDER BY received_datetime ASC LIMIT 1);";
                var dbPath = _databaseManager.DatabasePath;
                var errorMsg = "DB error while cleaning old records";
                throw new DatabaseException("CRRErr003", errorMsg, sql, "none", dbPath, ex);
            }
        }

        /// <summary>
        /// Saves PrideTra metadata to separate table
        /// </summary>
        private async Task SavePrideTraMetadataAsync(int analysisResultId, OulR22Result oulResult)
        {
            // INSERT OR REPLACE keeps one metadata row per result id, so saving again for the same
            // id overwrites the earlier row.
            var sql = @"
                        INSERT OR REPLACE INTO nx500i_result_metadata 
                            (analysis_result_id, uuid, urit_id, message_control_id)
                        VALUES 
                            (@analysis_result_id, @uuid, @urit_id, @message_control_id);";

            var sqlParams = "";
            try
            {
                // This runs on a new connection outside any transaction, so it commits
                // independently of the base save that produced analysisResultId.
                using (var connection = _databaseManager.GetConnection())
                {
                    using (var command = new SQLiteCommand(sql, connection))
                    {
                        command.Parameters.AddWithValue("@analysis_result_id", analysisResultId);
                        command.Parameters.AddWithValue("@uuid", (object)oulResult.Uuid ?? DBNull.Value);
                        // A urit id of zero or below is stored as NULL, matching the Uuid fallback
                        // to SampleId in the parsed-message overload.
                        command.Parameters.AddWithValue("@urit_id", oulResult.UritId > 0 ? (object)oulResult.UritId : DBNull.Value);
                        command.Parameters.AddWithValue("@message_control_id", (object)oulResult.MessageControlId ?? DBNull.Value);

                        sqlParams = FormatSqlParameters(command);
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
                var dbPath = _databaseManager.DatabasePath;
                var errorMsg = $"DB error while saving PrideTra metadata. analysisResultId={analysisResultId}, uuid={oulResult.Uuid ?? "null"}";
                throw new DatabaseException("CRRErr002", errorMsg, sql, sqlParams, dbPath, ex);
            }
        }
    }
}
