/*
 * Holds what ParseOulR22 extracts: MSH-10 control id, PID-3 identifier, UritId from ORC or OBR,
 * and test-code results.
 */
using System.Collections.Generic;

namespace AnalyzerGateway.C10.Hl7
{
    /// <summary>
    /// Результат исследования от анализатора (OUL_R22)
    /// </summary>
    public class OulR22Result
    {
        public string MessageControlId { get; set; }
        public string Uuid { get; set; }
        public long UritId { get; set; }
        public Dictionary<string, string> Results { get; set; }
    }
}
