namespace AnalyzerGateway.EasyRA.Data
{
    /// <summary>
    /// Statistics for EasyRA orders
    /// </summary>
    public class OrderStatistics
    {
        /// <summary>
        /// Total number of orders
        /// </summary>
        public int Total { get; set; }

        /// <summary>
        /// Number of new orders (not yet sent)
        /// </summary>
        public int New { get; set; }

        /// <summary>
        /// Number of sent orders
        /// </summary>
        public int Sent { get; set; }

        /// <summary>
        /// Number of acknowledged orders
        /// </summary>
        public int Acked { get; set; }

        /// <summary>
        /// Number of orders with errors
        /// </summary>
        public int Error { get; set; }
    }
}
