/*
 * Order model shaped like a c10_orders row plus a ResearchRequest list; the message builder sends
 * UritId as uppercase hex, so 26 goes out as "1A".
 */
using System.Collections.Generic;

namespace AnalyzerGateway.C10.Models
{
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
        public string Status { get; set; }
        public long UritId { get; set; }
        public string Hl7Message { get; set; }
    }
}
