/*
 * Stores an analysis result with its send outcome, equipment id and optional raw, HL7 and
 * acknowledgement text, returning an int; reads then page through results, fetch one by id, list
 * its items and count them.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using AnalyzerGateway.NX500i.Core.Models;
using EasyAnalyzerGateway.Core.Data;

namespace AnalyzerGateway.NX500i.Core.Data
{
    public interface IAnalysisResultRepository
    {
        Task<int> SaveAnalysisResultAsync(AnalysisResult result, SendResult sendResult, string equipmentId, string rawData = null, string hl7Message = null, string ackResponse = null);
        Task<List<AnalysisResultDto>> GetAnalysisResultsAsync(int page, int pageSize);
        Task<AnalysisResultDto> GetAnalysisResultByIdAsync(int id);
        Task<List<AnalysisResultItemDto>> GetAnalysisResultItemsAsync(int analysisResultId);
        Task<int> GetTotalCountAsync();
    }
}
