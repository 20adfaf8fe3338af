namespace AnalyzerGateway.C10.Data
{
    /// <summary>
    /// Статистика заказов C10 по статусам
    /// </summary>
    public class OrderStatistics
    {
        public int Total { get; set; }
        public int New { get; set; }
        public int Sent { get; set; }
        public int Acked { get; set; }
        public int Error { get; set; }
    }
}
