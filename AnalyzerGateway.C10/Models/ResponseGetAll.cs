/*
 * List reply carrying status, version, date and message around the RequestPost orders in Result.
 */
using System.Collections.Generic;

namespace AnalyzerGateway.C10.Models
{
    public class ResponseGetAll
    {
        public string Status { get; set; }
        public string Version { get; set; }
        public string ResponseDate { get; set; }
        public string Message { get; set; }
        public List<RequestPost> Result { get; set; }
    }
}
