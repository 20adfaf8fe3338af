/*
 * Result report model with two defaults: Version starts as "1.6", and ResponseDate is stamped at
 * construction with local time as yyyy-MM-ddTHH:mm:ss, without a zone offset.
 */
using System;
using System.Collections.Generic;

namespace AnalyzerGateway.C10.Models
{
    public class RequestEnotResult
    {
        public string Version { get; set; } = "1.6";
        public string Status { get; set; }
        public string Uuid { get; set; }
        public string IdEquipment { get; set; }
        public Dictionary<string, string> Result { get; set; }
        public string ResponseDate { get; set; } = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
        public string Message { get; set; }
        public string ErrorId { get; set; }
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
    }
}
