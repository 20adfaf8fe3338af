namespace AnalyzerGateway.NX500i.Data
{
    /// <summary>
    /// PrideTra order statistics (by status)
    /// </summary>
    public class OrderStatistics
    {
        /// <summary>
        /// Total is stored as its own value and is not computed from the status counts below.
        /// </summary>
        public int Total { get; set; }
        public int New { get; set; }
        public int Sent { get; set; }
        public int Acked { get; set; }
        public int Error { get; set; }
    }
}
