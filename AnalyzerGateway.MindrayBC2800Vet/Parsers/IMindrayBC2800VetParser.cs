using EasyAnalyzerGateway.Core.Models;

namespace AnalyzerGateway.MindrayBC2800Vet.Parsers
{
    /// <summary>
    /// Контракт парсера одного кадра BC-2800.
    /// </summary>
    public interface IMindrayBC2800VetParser
    {
        /// <summary>
        /// Разбирает тело одного кадра BC-2800 (без управляющих символов кадра).
        /// </summary>
        AnalysisResult Parse(string rawMessage);
    }
}
