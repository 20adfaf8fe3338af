/*
 * Adapts the NX500i save call to the shared result repository. The NX500i SendResult is copied
 * field by field into the shared SendResult, and the call is then passed on to the inherited save
 * method.
 */
using System.Threading.Tasks;
using AnalyzerGateway.NX500i.Core.Models;

namespace AnalyzerGateway.NX500i.Core.Data
{
    /// <summary>
    /// Общий репозиторий результатов; SendResult NX500i переводится в общий (Accept/Error/Reject -> AA/AE/AR)
    /// </summary>
    public class AnalysisResultRepository : EasyAnalyzerGateway.Core.Data.AnalysisResultRepository, IAnalysisResultRepository
    {
        public AnalysisResultRepository(DatabaseManager databaseManager) : base(databaseManager)
        {
        }

        public Task<int> SaveAnalysisResultAsync(AnalysisResult result, SendResult sendResult, string equipmentId, string rawData = null, string hl7Message = null, string ackResponse = null)
        {
            // A null sendResult is passed on as null. The status goes through int, so each NX500i
            // AckStatus value must have the same number as its counterpart in the shared enum.
            var shared = sendResult == null ? null : new EasyAnalyzerGateway.Core.Models.SendResult
            {
                Success = sendResult.Success,
                Status = (EasyAnalyzerGateway.Core.Models.AckStatus)(int)sendResult.Status,
                Message = sendResult.Message,
                RawAck = sendResult.RawAck,
                AckControlId = sendResult.AckControlId
            };
            // The argument is now the shared SendResult type, so this call binds to the inherited
            // overload and not back to this method.
            return SaveAnalysisResultAsync(result, shared, equipmentId, rawData, hl7Message, ackResponse);
        }
    }
}
