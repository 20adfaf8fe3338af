namespace AnalyzerGateway.C10.Hl7
{
    /// <summary>
    /// Ответ анализатора на заказ (ORL_O34)
    /// </summary>
    public class OrlO34Response
    {
        /// <summary>
        /// MSA-1 acknowledgement code, e.g. AA or AE.
        /// </summary>
        public string Status { get; set; }
        public long UritId { get; set; }
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
    }
}
