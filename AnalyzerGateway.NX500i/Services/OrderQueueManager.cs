/*
 * Keeps orders in an in-memory dictionary keyed by UritId under one lock, and mirrors each change
 * to an optional repository. Every mutating method writes to the repository first, outside the
 * lock, logs and swallows any failure there, then updates memory, so memory changes even when the
 * database write fails. The workflow moves an order from "new" to "analyzing" on acknowledgment
 * and to "results received" before sending, then RemoveOrderAsync drops it from memory and marks
 * it "sent to server" in the database. Statistics come from the repository when it answers,
 * otherwise from memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AnalyzerGateway.NX500i.Data;
using AnalyzerGateway.NX500i.Models;

namespace AnalyzerGateway.NX500i.Services
{
    /// <summary>
    /// Локальная очередь заказов и их состояния.
    /// </summary>
    public class OrderQueueManager
    {
        /// <summary>
        /// Status values are compared with ordinary string equality, both in memory and when
        /// written through the repository.
        /// </summary>
        public static string STATUS_NEW => "new";
        public static string STATUS_SENT => "analyzing";
        public static string STATUS_RESULTS_RECEIVED => "results received";
        public static string STATUS_ACKED => "sent to server";
        public static string STATUS_ERROR => "error";

        /// <summary>
        /// One entry per UritId; a second add with the same id leaves the existing entry and its
        /// status untouched.
        /// </summary>
        private readonly Dictionary<long, OrderItem> _orders = new Dictionary<long, OrderItem>();
        /// <summary>
        /// Guards _orders only; repository calls stay outside the lock because a lock body cannot
        /// contain await.
        /// </summary>
        private readonly object _lock = new object();
        private readonly IOrderRepository _orderRepository;
        private readonly EasyAnalyzerGateway.Core.Logging.ErrorLogger _errorLogger;

        public OrderQueueManager(
            IOrderRepository orderRepository = null,
            EasyAnalyzerGateway.Core.Logging.ErrorLogger errorLogger = null)
        {
            _orderRepository = orderRepository;
            _errorLogger = errorLogger;
            // Загружаем заказы из БД при инициализации
            if (_orderRepository != null)
            {
                // Fire-and-forget: the constructor returns before loading ends, so until then
                // ContainsOrder can report false for an order the database already holds.
                Task.Run(async () => await LoadOrdersFromDatabaseAsync());
            }
        }

        /// <summary>
        /// Загружает необработанные заказы из БД.
        /// </summary>
        private async Task LoadOrdersFromDatabaseAsync()
        {
            try
            {
                var orders = await _orderRepository.GetNewOrdersAsync();
                lock (_lock)
                {
                    foreach (var order in orders)
                    {
                        // Skips ids already in memory, so an order added through AddOrderAsync
                        // while loading keeps its entry; a null status from the database becomes
                        // "new".
                        if (!_orders.ContainsKey(order.UritId))
                        {
                            _orders[order.UritId] = new OrderItem
                            {
                                Order = order,
                                Status = order.Status ?? STATUS_NEW,
                                AddedAt = DateTime.Now
                            };
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure the queue keeps only what is already in memory; with no logger the
                // error is silent.
                _errorLogger?.LogError($"Ошибка загрузки заданий из БД: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Добавляет заказ в очередь.
        /// </summary>
        public async Task AddOrderAsync(RequestPost order)
        {
            if (order == null)
                throw new ArgumentNullException(nameof(order));

            // Сохраняем в БД
            if (_orderRepository != null)
            {
                try
                {
                    // The database save is attempted even for an id already queued; if it fails,
                    // the order is still added to memory.
                    await _orderRepository.SaveOrderAsync(order);
                }
                catch (Exception ex)
                {
                    _errorLogger?.LogError($"Ошибка сохранения задания в БД: {ex.Message}", ex);
                }
            }

            lock (_lock)
            {
                if (!_orders.ContainsKey(order.UritId))
                {
                    _orders[order.UritId] = new OrderItem
                    {
                        Order = order,
                        Status = STATUS_NEW,
                        AddedAt = DateTime.Now
                    };
                }
            }
        }

        /// <summary>
        /// Получает заказы, готовые к отправке в анализатор.
        /// </summary>
        public List<RequestPost> GetNewOrders()
        {
            lock (_lock)
            {
                // Builds a new list inside the lock, so the caller can iterate it after the lock
                // is released.
                return _orders.Values
                    .Where(o => o.Status == STATUS_NEW)
                    .Select(o => o.Order)
                    .ToList();
            }
        }

        /// <summary>
        /// Обновляет статус заказа.
        /// </summary>
        public async Task UpdateOrderStatusAsync(long uritId, string status, string errorMessage = null)
        {
            // Обновляем в БД
            if (_orderRepository != null)
            {
                try
                {
                    // Runs even for an id not held in memory.
                    await _orderRepository.UpdateOrderStatusAsync(uritId, status, errorMessage);
                }
                catch (Exception ex)
                {
                    _errorLogger?.LogError($"Ошибка обновления статуса в БД: {ex.Message}", ex);
                }
            }

            lock (_lock)
            {
                // An unknown id leaves memory unchanged and raises no error.
                if (_orders.ContainsKey(uritId))
                {
                    _orders[uritId].Status = status;
                    _orders[uritId].UpdatedAt = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// Удаляет заказ из очереди.
        /// </summary>
        public async Task RemoveOrderAsync(long uritId)
        {
            // Обновляем статус в БД на STATUS_ACKED (sent to server)
            if (_orderRepository != null)
            {
                try
                {
                    // The database row is marked "sent to server" rather than deleted, while the
                    // memory entry is dropped and stops counting in the in-memory statistics.
                    await _orderRepository.UpdateOrderStatusAsync(uritId, STATUS_ACKED);
                }
                catch (Exception ex)
                {
                    _errorLogger?.LogError($"Ошибка обновления статуса задания в БД: {ex.Message}", ex);
                }
            }

            lock (_lock)
            {
                _orders.Remove(uritId);
            }
        }

        /// <summary>
        /// Получает статистику по заказам.
        /// </summary>
        public async Task<OrderQueueStatistics> GetStatisticsAsync()
        {
            // Сначала пытаемся получить из БД
            if (_orderRepository != null)
            {
                try
                {
                    // Database counts win whenever the repository answers; only a failure or a
                    // missing repository falls through to memory.
                    var dbStats = await _orderRepository.GetStatisticsAsync();
                    return new OrderQueueStatistics
                    {
                        Total = dbStats.Total,
                        New = dbStats.New,
                        Sent = dbStats.Sent,
                        Acked = dbStats.Acked,
                        Error = dbStats.Error
                    };
                }
                catch (Exception ex)
                {
                    _errorLogger?.LogError($"Ошибка получения статистики из БД: {ex.Message}", ex);
                }
            }

            // Fallback на in-memory статистику
            lock (_lock)
            {
                // Sent counts both "analyzing" and "results received": entries new, analyzing and
                // results received give Total 3, New 1, Sent 2, Acked 0, Error 0.
                return new OrderQueueStatistics
                {
                    Total = _orders.Count,
                    New = _orders.Values.Count(o => o.Status == STATUS_NEW),
                    Sent = _orders.Values.Count(o => o.Status == STATUS_SENT || o.Status == STATUS_RESULTS_RECEIVED),
                    Acked = _orders.Values.Count(o => o.Status == STATUS_ACKED),
                    Error = _orders.Values.Count(o => o.Status == STATUS_ERROR)
                };
            }
        }

        /// <summary>
        /// Проверяет, содержит ли очередь указанный заказ.
        /// </summary>
        public bool ContainsOrder(long uritId)
        {
            // The workflow polls with this to skip orders already queued.
            lock (_lock)
            {
                return _orders.ContainsKey(uritId);
            }
        }
    }

    /// <summary>
    /// Элемент очереди заказов.
    /// </summary>
    internal class OrderItem
    {
        public RequestPost Order { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// Set with local time when the item is created.
        /// </summary>
        public DateTime AddedAt { get; set; }
        /// <summary>
        /// Stays DateTime.MinValue until UpdateOrderStatusAsync changes the status.
        /// </summary>
        public DateTime UpdatedAt { get; set; }
    }

    /// <summary>
    /// Статистика очереди заказов.
    /// </summary>
    public class OrderQueueStatistics
    {
        /// <summary>
        /// In the in-memory fallback this counts every entry, including any whose status matches
        /// none of the other counters.
        /// </summary>
        public int Total { get; set; }
        public int New { get; set; }
        public int Sent { get; set; }
        public int Acked { get; set; }
        public int Error { get; set; }
    }
}
