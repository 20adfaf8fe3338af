using EasyAnalyzerGateway.Core.Models;

namespace AnalyzerGateway.iSmart30Vet.Parsers
{
    /// <summary>
    /// Интерфейс парсера для iSmart-30Vet анализатора.
    /// </summary>
    public interface IISmart30VetParser
    {
        /// <summary>
        /// Парсит сырые данные и возвращает результат анализа.
        /// </summary>
        /// <param name="data">Сырые данные.</param>
        /// <returns>Результат анализа.</returns>
        AnalysisResult Parse(string data);
    }
}
