namespace AnalyzerGateway.C10.Core.Models
{
    /// <summary>
    /// Итог отправки сообщения (по ACK); статус - AckStatus C10
    /// </summary>
    public class SendResult
    {
        public bool Success { get; set; }
        public AckStatus Status { get; set; }
        public string Message { get; set; }
        public string RawAck { get; set; }
        public string AckControlId { get; set; }
    }
}
