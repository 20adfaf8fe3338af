using EasyAnalyzerGateway.Core.Models;

namespace AnalyzerGateway.EasyRA.Services
{
    /// <summary>
    /// Очистка буфера анализатора: несколько COM-пакетов с одним SpecimenKey объединяются в один.
    /// </summary>
    public class EasyRaFlushCandidate
    {
        /// <summary>
        /// Key shared by the COM packets that are merged into one candidate.
        /// </summary>
        public string SpecimenKey { get; set; }
        public AnalysisResult Result { get; set; }
        /// <summary>
        /// Raw text of all merged packets taken together.
        /// </summary>
        public string CombinedRaw { get; set; }
        /// <summary>ID заказа Easy RA (при наличии).</summary>
        public long? OrderUritId { get; set; }
        /// <summary>UUID заказа (Result_Uuid для Orders/Changes результата).</summary>
        public string OrderUuid { get; set; }
    }
}
