using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AnalyzerGateway.EasyRA.Data;
using AnalyzerGateway.EasyRA.Models;

namespace AnalyzerGateway.EasyRA.Services
{
    /// <summary>
    /// Менеджер очереди заданий из RequestPost
    /// </summary>
    public class OrderQueueManager
    {
        /// <summary>
        /// Keyed by UritId, so each id has one entry and the first one added wins.
        /// </summary>
        private readonly Dictionary<long, OrderItem> _orders = new Dictionary<long, OrderItem>();
        private readonly object _lock = new object();
        private readonly IOrderRepository _orderRepository;
        
        public OrderQueueManager(IOrderRepository orderRepository = null)
        {
            _orderRepository = orderRepository;
            
            // Загружаем заказы из БД при старте
            if (_orderRepository != null)
            {
                // The load is started without being awaited. Until it finishes, ContainsOrder can
                // report false for an order that is already in the database.
                Task.Run(async () => await LoadOrdersFromDatabaseAsync());
            }
        }
        
        /// <summary>
        /// Загрузить новые заказы из БД
        /// </summary>
        private async Task LoadOrdersFromDatabaseAsync()
        {
            try
            {
                // Only orders the repository returns as new are loaded; a loaded order keeps its
                // stored status and gets NEW when that status is null.
                var orders = await _orderRepository.GetNewOrdersAsync();
                lock (_lock)
                {
                    foreach (var order in orders)
                    {
                        if (!_orders.ContainsKey(order.UritId))
                        {
                            _orders[order.UritId] = new OrderItem
                            {
                                Order = order,
                                Status = order.Status ?? "NEW",
                                AddedAt = DateTime.Now
                            };
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Игнорируем ошибки загрузки - работаем с памятью
            }
        }
        
        /// <summary>
        /// Добавить задание в очередь и сохранить в БД
        /// </summary>
        public async Task<bool> AddOrderAsync(RequestPost order)
        {
            if (order == null)
                throw new ArgumentNullException(nameof(order));
            
            // Сохраняем в БД, если доступна
            if (_orderRepository != null)
            {
                try
                {
                    // Database failures are swallowed, so the queue can hold an order that the
                    // database does not have.
                    await _orderRepository.SaveOrderAsync(order);
                }
                catch (Exception)
                {
                    // Игнорируем ошибки — работаем с памятью
                }
            }
            
            lock (_lock)
            {
                // A repeated UritId does not replace the existing entry or reset its status,
                // although the database save above has already run; it returns false.
                if (!_orders.ContainsKey(order.UritId))
                {
                    _orders[order.UritId] = new OrderItem
                    {
                        Order = order,
                        Status = "NEW",
                        AddedAt = DateTime.Now
                    };
                    return true;
                }
            }
            return false;
        }
        
        /// <summary>
        /// Обновить статус задания и сохранить в БД
        /// </summary>
        public async Task UpdateOrderStatusAsync(long uritId, string status, string errorMessage = null)
        {
            // Сохраняем в БД, если доступна
            if (_orderRepository != null)
            {
                try
                {
                    // A status change for an id missing from memory still reaches the database.
                    await _orderRepository.UpdateOrderStatusAsync(uritId, status, errorMessage);
                }
                catch (Exception)
                {
                    // Игнорируем ошибки - работаем с памятью
                }
            }
            
            lock (_lock)
            {
                if (_orders.ContainsKey(uritId))
                {
                    _orders[uritId].Status = status;
                    _orders[uritId].UpdatedAt = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// Получить статистику по заданиям
        /// </summary>
        public async Task<OrderQueueStatistics> GetStatisticsAsync()
        {
            // Если есть БД, получаем статистику из БД
            if (_orderRepository != null)
            {
                try
                {
                    // Counts come from the database whenever it answers; memory counts are used
                    // only if the query throws or when there is no repository.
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
                catch (Exception)
                {
                    // Игнорируем ошибки - используем статистику из памяти
                }
            }
            
            // Используем статистику из памяти
            lock (_lock)
            {
                return new OrderQueueStatistics
                {
                    Total = _orders.Count,
                    New = _orders.Values.Count(o => o.Status == "NEW"),
                    Sent = _orders.Values.Count(o => o.Status == "SENT"),
                    Acked = _orders.Values.Count(o => o.Status == "ACKED"),
                    Error = _orders.Values.Count(o => o.Status == "ERROR")
                };
            }
        }
        
        /// <summary>
        /// Проверить, есть ли задание в очереди
        /// </summary>
        public bool ContainsOrder(long uritId)
        {
            lock (_lock)
            {
                return _orders.ContainsKey(uritId);
            }
        }
    }
    
    /// <summary>
    /// Элемент очереди заданий
    /// </summary>
    internal class OrderItem
    {
        public RequestPost Order { get; set; }
        /// <summary>
        /// Status strings are compared exactly and case-sensitively; values outside these four are
        /// counted only in Total.
        /// </summary>
        public string Status { get; set; } // NEW, SENT, ACKED, ERROR
        public DateTime AddedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }
}
