namespace AnalyzerGateway.C10.Core.Models
{
    /// <summary>
    /// Результат анализа (общая модель EasyAnalyzerGateway.Core)
    /// </summary>
    public class AnalysisResult : EasyAnalyzerGateway.Core.Models.AnalysisResult
    {
    }
}
