using System.Collections.Generic;
using System.Threading.Tasks;

namespace AnalyzerGateway.C10.Data
{
    /// <summary>
    /// Интерфейс репозитория заказов
    /// </summary>
    public interface IOrderRepository
    {
        /// <summary>
        /// Сохраняет или обновляет заказ
        /// </summary>
        /// <param name="order">Заказ для сохранения</param>
        Task SaveOrderAsync(Models.RequestPost order);

        /// <summary>
        /// Получает заказ по UritId
        /// </summary>
        /// <param name="uritId">ID заказа</param>
        /// <returns>Заказ или null, если не найден</returns>
        Task<Models.RequestPost?> GetOrderByUritIdAsync(long uritId);

        /// <summary>
        /// Получает заказ по UUID
        /// </summary>
        /// <param name="uuid">UUID заказа</param>
        /// <returns>Заказ или null, если не найден</returns>
        Task<Models.RequestPost?> GetOrderByUuidAsync(string uuid);

        /// <summary>
        /// Получает список новых заказов
        /// </summary>
        /// <returns>Список новых заказов</returns>
        Task<List<Models.RequestPost>> GetNewOrdersAsync();

        /// <summary>
        /// Получает все заказы из БД с пагинацией
        /// </summary>
        /// <param name="page">Номер страницы (начиная с 1)</param>
        /// <param name="pageSize">Размер страницы</param>
        /// <returns>Список заказов</returns>
        Task<List<Models.RequestPost>> GetAllOrdersAsync(int page, int pageSize);

        /// <summary>
        /// Получает общее количество заказов в БД
        /// </summary>
        /// <returns>Количество заказов</returns>
        Task<int> GetTotalOrdersCountAsync();

        /// <summary>
        /// Обновляет статус заказа
        /// </summary>
        /// <param name="uritId">ID заказа</param>
        /// <param name="status">Новый статус</param>
        /// <param name="errorMessage">Сообщение об ошибке (если есть)</param>
        Task UpdateOrderStatusAsync(long uritId, string status, string? errorMessage = null);

        /// <summary>
        /// Удаляет заказ по UritId
        /// </summary>
        /// <param name="uritId">ID заказа</param>
        Task DeleteOrderAsync(long uritId);

        /// <summary>
        /// Получает статистику по заказам
        /// </summary>
        /// <returns>Статистика по заказам</returns>
        Task<OrderStatistics> GetStatisticsAsync();
    }
}
