/*
 * Plain data holder pairing an order's UritId and Uuid with a string-keyed Result map.
 */
using System.Collections.Generic;

namespace AnalyzerGateway.C10.Models
{
    public class DtoResearchResult
    {
        public long UritId { get; set; }
        public string Uuid { get; set; }
        public Dictionary<string, string> Result { get; set; }
    }
}
