/*
 * Stores results received from the C10 analyzer. SaveC10ResultAsync maps a parsed OUL^R22 message
 * into a shared AnalysisResult, saves it with an accepted send outcome through the base
 * repository, and then writes a c10_result_metadata row keyed by the new result id.
 * SaveRawDataOnParseErrorAsync handles messages that failed to parse: it trims the oldest result
 * when the table is at its limit and inserts a placeholder row holding the error text and the raw
 * message.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using AnalyzerGateway.C10.Core.Data;
using AnalyzerGateway.C10.Core.Models;
using AnalyzerGateway.C10.Constants;
using AnalyzerGateway.C10.Hl7;

namespace AnalyzerGateway.C10.Data
{
    /// <summary>
    /// Репозиторий результатов C10: OulR22Result -> AnalysisResult (analysis_results, items) + c10_result_metadata
    /// </summary>
    public class C10ResultRepository
    {
        /// <summary>
        /// Does the analysis_results and items insert; the id it returns links the metadata row.
        /// </summary>
        private readonly IAnalysisResultRepository _baseRepository;
        private readonly C10DatabaseManager _databaseManager;

        public C10ResultRepository(IAnalysisResultRepository baseRepository, C10DatabaseManager databaseManager)
        {
            _baseRepository = baseRepository ?? throw new ArgumentNullException(nameof(baseRepository));
            _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));
        }

        /// <summary>
        /// Сохраняет результат OUL^R22 с ACK анализатору и метаданными C10
        /// </summary>
        public async Task<int> SaveC10ResultAsync(OulR22Result oulResult, string equipmentId, byte[] rawHl7Message, byte[] ackResponse)
        {
            if (oulResult == null)
                throw new ArgumentNullException(nameof(oulResult));

            // The specimen id comes from the message Uuid, the sample type is fixed, the time is
            // local receipt time, and a missing results map becomes empty rather than null.
            var analysisResult = new AnalysisResult
            {
                SpecimenId = oulResult.Uuid,
                SampleType = "Serum",
                AnalysisDateTime = DateTime.Now,
                Results = oulResult.Results ?? new Dictionary<string, string>()
            };
            // Результат принят: ACK анализатору уже отправлен
            var sendResult = new SendResult
            {
                Success = true,
                Status = AckStatus.Accept,
                Message = "Result received from analyzer",
                RawAck = ackResponse != null ? Encoding.UTF8.GetString(ackResponse) : null,
                AckControlId = oulResult.MessageControlId
            };
            var rawHl7 = rawHl7Message != null ? Encoding.UTF8.GetString(rawHl7Message) : null;
            // The raw message text goes in as both raw data and HL7 message. The metadata insert
            // below needs the returned id, so it runs only after this await.
            var resultId = await _baseRepository.SaveAnalysisResultAsync(analysisResult, sendResult, equipmentId, rawHl7, rawHl7, sendResult.RawAck);

            const string sql = @"
                INSERT OR REPLACE INTO c10_result_metadata (analysis_result_id, uuid, urit_id, message_control_id)
                VALUES (@analysis_result_id, @uuid, @urit_id, @message_control_id);";
            // INSERT OR REPLACE overwrites a row that conflicts on a unique column instead of
            // failing. A UritId of zero or less is stored as NULL, so UritId 0 gives urit_id NULL
            // and 57 gives 57.
            await _databaseManager.ExecuteAsync("CRRErr002",
                $"DB error while saving C10 metadata. analysisResultId={resultId}, uuid={oulResult.Uuid ?? "null"}", sql,
                $"@analysis_result_id={resultId}, @uuid={oulResult.Uuid}, @urit_id={oulResult.UritId}, @message_control_id={oulResult.MessageControlId}",
                connection => connection.Execute(sql, ("@analysis_result_id", resultId), ("@uuid", oulResult.Uuid),
                    ("@urit_id", oulResult.UritId > 0 ? (object)oulResult.UritId : null), ("@message_control_id", oulResult.MessageControlId)));
            return resultId;
        }

        /// <summary>
        /// Сохраняет сырые данные, если сообщение не удалось разобрать
        /// </summary>
        public async Task<int> SaveRawDataOnParseErrorAsync(byte[] rawHl7Message, string equipmentId, Exception parseException)
        {
            // Only empty input is rejected; a null parseException still saves, with a generic
            // error text.
            if (rawHl7Message == null || rawHl7Message.Length == 0)
                throw new ArgumentException("Raw HL7 message is empty", nameof(rawHl7Message));

            // Лимит записей: при MAX_DATABASE_RECORDS результатах удаляется самый ранний (элементы и метаданные - каскадно)
            const string cleanupSql = @"
                DELETE FROM analysis_results
                WHERE (SELECT COUNT(*) FROM analysis_results) >= @max
                  AND id = (SELECT id FROM analysis_results ORDER BY received_datetime ASC LIMIT 1);";
            // Cleanup is its own call before the insert. With the count at or above the limit,
            // exactly one row, the earliest received, is removed, so each parse-error save at the
            // limit keeps the count from growing.
            await _databaseManager.ExecuteAsync("CRRErr003", "DB error while cleaning old records", cleanupSql, "none",
                connection => connection.Execute(cleanupSql, ("@max", C10Constants.MAX_DATABASE_RECORDS)));

            const string sql = @"
                INSERT INTO analysis_results
                    (specimen_id, equipment_id, sample_type, received_datetime, raw_data, hl7_message, sent_datetime)
                VALUES
                    (@specimen_id, @equipment_id, @sample_type, @received_datetime, @raw_data, @hl7_message, NULL);
                SELECT last_insert_rowid();";
            var rawData = Encoding.UTF8.GetString(rawHl7Message);
            var errorMessage = parseException != null ? $"Parse error: {parseException.Message}" : "Unknown parse error";
            // The specimen id has one-second resolution, so two failures in the same second get
            // the same id.
            var specimenId = $"PARSE_ERROR_{DateTime.Now:yyyyMMddHHmmss}";
            return await _databaseManager.ExecuteAsync("CRRErr001", $"DB error while saving raw data on parse error. equipmentId={equipmentId}", sql,
                $"@specimen_id={specimenId}, @equipment_id={equipmentId}", connection =>
                {
                    int id = 0;
                    // The batch ends with SELECT last_insert_rowid(), and the reader callback
                    // captures that value; id stays 0 if no row comes back.
                    connection.Read(sql, reader => id = reader.GetInt32(0), ("@specimen_id", specimenId), ("@equipment_id", equipmentId),
                        ("@sample_type", "Unknown"), ("@received_datetime", DateTime.Now), ("@raw_data", $"{errorMessage}\n\n{rawData}"),
                        ("@hl7_message", rawData));
                    return id;
                });
        }
    }
}
