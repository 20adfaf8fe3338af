/*
 * Holds one research result: a numeric UritId, a Uuid and a string-to-string result map.
 */
using System.Collections.Generic;

namespace AnalyzerGateway.NX500i.Models
{
    public class DtoResearchResult
    {
        public long UritId { get; set; }
        public string Uuid { get; set; }
        public Dictionary<string, string> Result { get; set; }

        public DtoResearchResult() { }
    }
}
