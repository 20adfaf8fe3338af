/*
 * Declares storage for analysis results together with their send outcome, equipment code and
 * optional raw data, HL7 message and ACK text. Results can be read back by page or by id, their
 * items can be listed, and their total can be counted.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using EasyAnalyzerGateway.Core.Models;

namespace EasyAnalyzerGateway.Core.Data
{
    /// <summary>
    /// Репозиторий результатов анализов (таблицы analysis_results и analysis_result_items)
    /// </summary>
    public interface IAnalysisResultRepository
    {
        Task<int> SaveAnalysisResultAsync(AnalysisResult result, SendResult sendResult, string equipmentId, string rawData = null, string hl7Message = null, string ackResponse = null);
        Task<List<AnalysisResultDto>> GetAnalysisResultsAsync(int page, int pageSize);
        Task<AnalysisResultDto> GetAnalysisResultByIdAsync(int id);
        Task<List<AnalysisResultItemDto>> GetAnalysisResultItemsAsync(int analysisResultId);
        Task<int> GetTotalCountAsync();
    }
}
