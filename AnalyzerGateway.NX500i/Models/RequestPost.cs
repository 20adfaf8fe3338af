using System.Collections.Generic;

namespace AnalyzerGateway.NX500i.Models
{
    /// <summary>
    /// UritId and Uuid together identify an order; code elsewhere treats UritId 0 as absent and
    /// uses the Uuid instead.
    /// </summary>
    public class RequestPost
    {
        public string Version { get; set; }
        public string Uuid { get; set; }
        public string RequestDate { get; set; }
        public string NameOfAnimal { get; set; }
        public string NameOfOwner { get; set; }
        public List<string> ResearchRequest { get; set; }
        public string BirthDate { get; set; }
        public string Gender { get; set; }
        public string Age { get; set; }
        public string Weight { get; set; }
        //  Request state.
        //  Values: DELETED
        public string Status { get; set; }
        // длинная целочисленная идентификация встречи
        public long UritId { get; set; }
        // Исходное HL7-сообщение OML^O33 или DSR^Q03 как есть, без разбора.
        public string Hl7Message { get; set; }
    }
}
