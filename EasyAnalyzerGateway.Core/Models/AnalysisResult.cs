/*
 * Holds one analyzer result: specimen, time, sample type, a string-keyed Results dictionary and
 * two code lists. The dictionary and both lists start empty rather than null.
 */
using System;
using System.Collections.Generic;

namespace EasyAnalyzerGateway.Core.Models
{
    /// <summary>
    /// Результат анализа, полученный от анализатора
    /// </summary>
    public class AnalysisResult
    {
        public string SpecimenId { get; set; }
        public string Uuid { get; set; }
        public DateTime AnalysisDateTime { get; set; }
        public string SampleType { get; set; }
        public Dictionary<string, string> Results { get; set; }
        public List<string> UnreportableCodes { get; set; } = new List<string>();
        public List<string> ReceivedInstrumentCodes { get; set; } = new List<string>();

        public AnalysisResult()
        {
            Results = new Dictionary<string, string>();
        }
    }
}
