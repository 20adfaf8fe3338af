using System.Collections.Generic;

namespace AnalyzerGateway.NX500i.Hl7
{
    /// <summary>
    /// Результат анализа, распарсенный из OUL^R22 сообщения NX500i.
    /// </summary>
    public class OulR22Result
    {
        /// <summary>
        /// Uuid and UritId both identify the sample; Results maps test code to value.
        /// </summary>
        public string Uuid { get; set; }
        public long UritId { get; set; }
        public Dictionary<string, string> Results { get; set; }
        public string MessageControlId { get; set; }
    }

    /// <summary>
    /// Результат показателей из OBX-сегментов OUL^R22 сообщения.
    /// </summary>
    public class ObxResult
    {
        public long UritId { get; set; }
        public Dictionary<string, string> Results { get; set; }

        public ObxResult()
        {
        }
    }
}
