using AnalyzerGateway.EasyRA.Data;

namespace AnalyzerGateway.EasyRA.Services
{
    /// <summary>
    /// Statistics for the order queue
    /// </summary>
    public class OrderQueueStatistics
    {
        /// <summary>Total orders</summary>
        public int Total { get; set; }

        /// <summary>New orders (not yet sent)</summary>
        public int New { get; set; }

        /// <summary>Sent orders</summary>
        public int Sent { get; set; }

        /// <summary>Acknowledged orders</summary>
        public int Acked { get; set; }

        /// <summary>Orders with error</summary>
        public int Error { get; set; }
    }
}
