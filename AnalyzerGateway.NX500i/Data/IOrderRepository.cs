using System.Collections.Generic;
using System.Threading.Tasks;
using AnalyzerGateway.NX500i.Models;

namespace AnalyzerGateway.NX500i.Data
{
    /// <summary>
    /// Интерфейс репозитория для работы с ордерами в базе данных
    /// </summary>
    public interface IOrderRepository
    {
        /// <summary>
        /// Сохраняет ордер в базу данных
        /// </summary>
        Task SaveOrderAsync(RequestPost order);

        /// <summary>
        /// Получает ордер по uritId
        /// </summary>
        Task<RequestPost> GetOrderByUritIdAsync(long uritId);

        /// <summary>
        /// Получает ордер по uuid
        /// </summary>
        Task<RequestPost> GetOrderByUuidAsync(string uuid);

        /// <summary>
        /// Получает все ордера со статусом "new"
        /// </summary>
        Task<List<RequestPost>> GetNewOrdersAsync();

        /// <summary>
        /// Получает все ордера с пагинацией
        /// </summary>
        Task<List<RequestPost>> GetAllOrdersAsync(int page, int pageSize);

        /// <summary>
        /// Получает общее количество ордеров
        /// </summary>
        Task<int> GetTotalOrdersCountAsync();

        /// <summary>
        /// Обновляет статус ордера
        /// </summary>
        Task UpdateOrderStatusAsync(long uritId, string status, string errorMessage = null);

        /// <summary>
        /// Удаляет ордер
        /// </summary>
        Task DeleteOrderAsync(long uritId);

        /// <summary>
        /// Получает статистику по ордерам
        /// </summary>
        Task<OrderStatistics> GetStatisticsAsync();
    }
}
