namespace AnalyzerGateway.NX500i.Core.Models
{
    /// <summary>
    /// Итог отправки (по ACK) со статусом NX500i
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
