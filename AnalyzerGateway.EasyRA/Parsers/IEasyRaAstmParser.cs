/*
 * Converts one raw ASTM message string into an AnalysisResult object.
 */
using EasyAnalyzerGateway.Core.Models;

namespace AnalyzerGateway.EasyRA.Parsers
{
    public interface IEasyRaAstmParser
    {
        AnalysisResult Parse(string data);
    }
}
