/*
 * Stores requested orders keyed by a long identifier and tracks their status with optional error
 * text. It also provides the list of new orders, paged listing, a total count and statistics.
 */
using AnalyzerGateway.EasyRA.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AnalyzerGateway.EasyRA.Data
{
    public interface IOrderRepository
    {
        Task SaveOrderAsync(RequestPost order);
        Task<RequestPost> GetOrderByUritIdAsync(long uritId);
        Task<List<RequestPost>> GetNewOrdersAsync();
        Task UpdateOrderStatusAsync(long uritId, string status, string errorMessage = null);
        Task<OrderStatistics> GetStatisticsAsync();
        Task<List<RequestPost>> GetAllOrdersAsync(int page, int pageSize);
        Task<int> GetTotalOrdersCountAsync();
    }
}
