namespace AnalyzerGateway.NX500i.Core.Models
{
    /// <summary>
    /// Результат анализа (общая модель EasyAnalyzerGateway.Core)
    /// </summary>
    public class AnalysisResult : EasyAnalyzerGateway.Core.Models.AnalysisResult
    {
    }
}
