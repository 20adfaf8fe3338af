/*
 * Plain status result keyed by Uuid, carrying a message and error id, code and text.
 */
namespace AnalyzerGateway.C10.Models
{
    public class ResponseChange
    {
        public string Status { get; set; }
        public string Uuid { get; set; }
        public string Message { get; set; }
        public string ErrorId { get; set; }
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
    }
}
