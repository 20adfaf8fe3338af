using System.Threading.Tasks;
using EasyAnalyzerGateway.Core.Models;

namespace EasyAnalyzerGateway.Core.Adapters
{
    /// <summary>
    /// Отправка результатов анализа адаптеру
    /// </summary>
    public interface IRemoteAdapterClient
    {
        Task<SendResult> SendResultAsync(AnalysisResult result);
    }
}
