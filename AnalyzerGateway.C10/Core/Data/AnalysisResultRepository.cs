/*
 * Adapts C10 callers to the shared result repository: the inherited base class does the storage,
 * and this overload only turns the C10 SendResult into the shared type before passing every
 * argument through unchanged.
 */
using System.Threading.Tasks;
using AnalyzerGateway.C10.Core.Models;

namespace AnalyzerGateway.C10.Core.Data
{
    /// <summary>
    /// Общий репозиторий результатов (analysis_results, analysis_result_items) для моделей C10
    /// </summary>
    public class AnalysisResultRepository : EasyAnalyzerGateway.Core.Data.AnalysisResultRepository, IAnalysisResultRepository
    {
        public AnalysisResultRepository(EasyAnalyzerGateway.Core.Data.DatabaseManager databaseManager) : base(databaseManager)
        {
        }

        public Task<int> SaveAnalysisResultAsync(AnalysisResult result, SendResult sendResult, string equipmentId,
            string? rawData = null, string? hl7Message = null, string? ackResponse = null)
        {
            // A null sendResult stays null; otherwise each field is copied, and the status is cast
            // by its numeric value, so both AckStatus enums must keep the same numbering.
            var shared = sendResult == null ? null : new EasyAnalyzerGateway.Core.Models.SendResult
            {
                Success = sendResult.Success,
                Status = (EasyAnalyzerGateway.Core.Models.AckStatus)sendResult.Status, // Accept/Error/Reject = AA/AE/AR
                Message = sendResult.Message,
                RawAck = sendResult.RawAck,
                AckControlId = sendResult.AckControlId
            };
            return base.SaveAnalysisResultAsync(result, shared, equipmentId, rawData, hl7Message, ackResponse);
        }
    }
}
