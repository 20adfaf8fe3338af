using EasyAnalyzerGateway.Core.Models;

namespace AnalyzerGateway.EasyStat.Parsers
{
    /// <summary>
    /// Interface for EasyStat ASTM parser
    /// </summary>
    public interface IEasyStatAstmParser
    {
        /// <summary>
        /// Parse ASTM data into analysis result
        /// </summary>
        /// <param name="data">ASTM string data</param>
        /// <returns>Parsed analysis result</returns>
        AnalysisResult Parse(string data);
    }
}
