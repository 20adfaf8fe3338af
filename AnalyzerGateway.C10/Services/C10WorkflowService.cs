using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Diagnostics;
using AnalyzerGateway.C10.Configuration;
using AnalyzerGateway.C10.Clients;
using AnalyzerGateway.C10.Communication;
using AnalyzerGateway.C10.Models;
using AnalyzerGateway.C10.Data;
using AnalyzerGateway.C10.Hl7;
using AnalyzerGateway.C10.Core.Data;

namespace AnalyzerGateway.C10.Services
{
    /// <summary>
    /// Основной сервис для работы с анализатором C10
    /// Реализует полный цикл: опрос сервера → отправка на анализатор → получение результатов → отправка на сервер
    /// </summary>
    public class C10WorkflowService : IDisposable
    {
        private readonly C10Configuration _config;
        private readonly ServerApiClient _serverClient;
        private readonly C10AnalyzerClient _analyzerClient;
        private readonly C10AnalyzerServer _analyzerServer;
        private readonly OrderQueueManager _orderQueue;
        private readonly C10ResultRepository? _resultRepository;
        private Timer? _pollingTimer;
        private Timer? _analyzerStatusCheckTimer;
        private bool _isRunning;
        
        // Защита от конкурентных проверок статуса анализатора
        private bool _isCheckingAnalyzerStatus = false;
        private int _activeAnalyzerOperations = 0; // Счетчик активных операций с анализатором
        private readonly object _analyzerOperationLock = new object();

        /// <summary>
        /// Признак выполнения рабочего процесса
        /// </summary>
        public bool IsRunning => _isRunning;

        public event EventHandler<string>? StatusChanged;
        public event EventHandler<OrderQueueStatistics>? StatisticsChanged;
        public event EventHandler<Exception>? ErrorOccurred;
        public event EventHandler<AnalyzerConnectionStatus>? AnalyzerStatusChanged;
        public event EventHandler<ServerStatusInfo>? ServerStatusChanged;
        public event EventHandler<(Exception ex, ErrorContext context)>? ErrorOccurredWithContext;
        
        // Состояние соединения с анализатором
        private AnalyzerConnectionStatus _lastAnalyzerStatus = AnalyzerConnectionStatus.Unknown;
        
        // Состояние соединения с сервером
        private ServerConnectionStatus _lastServerStatus = ServerConnectionStatus.Unknown;
        private string? _lastServerMessage = null;
        private string? _lastServerErrorMessage = null;
        private DateTime _lastServerErrorAtUtc = DateTime.MinValue;
        private const int ServerErrorLogIntervalMinutes = 5;
        
        /// <summary>
        /// Статус соединения с анализатором
        /// </summary>
        public enum AnalyzerConnectionStatus
        {
            Unknown,
            Online,
            Offline
        }
        
        /// <summary>
        /// Статус соединения с сервером
        /// </summary>
        public enum ServerConnectionStatus
        {
            Unknown,
            Online,
            Offline
        }
        
        /// <summary>
        /// Информация о статусе сервера
        /// </summary>
        public class ServerStatusInfo
        {
            public ServerConnectionStatus Status { get; set; }
            public string? Message { get; set; }
            public int? StatusCode { get; set; }
        }
        
        /// <summary>
        /// Контекст ошибки для категоризации
        /// </summary>
        public class ErrorContext
        {
            public string? ErrorCode { get; set; }
            public string? Uuid { get; set; }
            public long? UritId { get; set; }
            public byte[]? Hl7Message { get; set; }
        }

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="config">Конфигурация C10</param>
        /// <param name="serverClient">Клиент для серверной части</param>
        /// <param name="analyzerClient">Клиент для отправки на анализатор</param>
        /// <param name="analyzerServer">Сервер для приема от анализатора</param>
        /// <param name="orderQueue">Менеджер очереди заданий</param>
        /// <param name="resultRepository">Репозиторий результатов в БД (опционально)</param>
        public C10WorkflowService(
            C10Configuration config,
            ServerApiClient serverClient,
            C10AnalyzerClient analyzerClient,
            C10AnalyzerServer analyzerServer,
            OrderQueueManager orderQueue,
            C10ResultRepository? resultRepository = null)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _serverClient = serverClient ?? throw new ArgumentNullException(nameof(serverClient));
            _analyzerClient = analyzerClient ?? throw new ArgumentNullException(nameof(analyzerClient));
            _analyzerServer = analyzerServer ?? throw new ArgumentNullException(nameof(analyzerServer));
            _orderQueue = orderQueue ?? throw new ArgumentNullException(nameof(orderQueue));
            _resultRepository = resultRepository;

            // Подписываемся на события сервера
            _analyzerServer.ResultReceived += OnResultReceived;
            _analyzerServer.ParseError += OnParseError;
            _analyzerServer.ErrorOccurred += OnAnalyzerServerError;
        }

        /// <summary>
        /// Запуск рабочего процесса
        /// </summary>
        public void Start()
        {
            if (_isRunning)
                return;

            _isRunning = true;

            // Запускаем сервер для приема результатов
            _analyzerServer.Start();
            OnStatusChanged("Сервер результатов запущен");

            // Запускаем таймер опроса серверной части
            var intervalMs = _config.PollingIntervalSeconds * 1000;
            // The first poll is queued below, so the timer's first tick comes one interval later.
            _pollingTimer = new Timer(OnPollingTimer, null, TimeSpan.FromMilliseconds(intervalMs), TimeSpan.FromMilliseconds(intervalMs));
            OnStatusChanged("Опрос серверной части запущен");

            // Запускаем таймер проверки статуса анализатора (каждые 30 секунд)
            _analyzerStatusCheckTimer = new Timer(OnAnalyzerStatusCheckTimer, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(30));
            OnStatusChanged("Проверка статуса анализатора запущена");

            // Первый опрос при запуске
            _ = Task.Run(async () => await PollServerAsync());
            
            // Первоначальная проверка статуса анализатора
            _ = Task.Run(async () => await CheckAnalyzerStatusAsync());
        }

        /// <summary>
        /// Остановка рабочего процесса
        /// </summary>
        public void Stop()
        {
            if (!_isRunning)
                return;

            // Cleared before the timers are disposed so a tick already running sees the flag and
            // starts no new work; sends already started still run to completion.
            _isRunning = false;

            _pollingTimer?.Dispose();
            _analyzerStatusCheckTimer?.Dispose();
            _analyzerServer.Stop();
            OnStatusChanged("Рабочий процесс остановлен");
            
            // Обновляем статус анализатора на "неизвестно" при остановке
            UpdateAnalyzerStatus(AnalyzerConnectionStatus.Unknown);
        }

        /// <summary>
        /// Обработчик таймера опроса
        /// </summary>
        private void OnPollingTimer(object? state)
        {
            if (!_isRunning)
                return;

            // Запускаем опрос в фоне
            _ = Task.Run(async () => await PollServerAsync());
        }

        /// <summary>
        /// Обработчик таймера проверки статуса анализатора
        /// </summary>
        private void OnAnalyzerStatusCheckTimer(object? state)
        {
            // _isCheckingAnalyzerStatus is a plain bool read without a lock, so it only narrows
            // overlap between timer ticks and the startup check; it does not guarantee a single
            // check at a time.
            if (!_isRunning || _isCheckingAnalyzerStatus)
                return;
            
            // Не проверяем статус, если выполняется активная операция отправки заказа
            lock (_analyzerOperationLock)
            {
                if (_activeAnalyzerOperations > 0)
                {
                    // A skipped tick is not retried; the next check happens on the following
                    // 30-second tick, and SendOrderToAnalyzerAsync reports Online itself after a
                    // completed exchange.
                    return; // Пропускаем проверку во время активной операции
                }
            }

            // Запускаем проверку статуса в фоне
            _ = Task.Run(async () => await CheckAnalyzerStatusAsync());
        }

        /// <summary>
        /// Асинхронная проверка статуса соединения с анализатором
        /// </summary>
        private async Task CheckAnalyzerStatusAsync()
        {
            if (_isCheckingAnalyzerStatus)
                return;

            // The flag is reset in finally so a throwing or timed-out TestConnectionAsync cannot
            // leave checks disabled for the rest of the run.
            _isCheckingAnalyzerStatus = true;
            
            try
            {
                bool isAvailable = await _analyzerClient.TestConnectionAsync();
                var newStatus = isAvailable 
                    ? AnalyzerConnectionStatus.Online 
                    : AnalyzerConnectionStatus.Offline;
                UpdateAnalyzerStatus(newStatus);
            }
            catch (Exception)
            {
                // При ошибке считаем анализатор недоступным
                UpdateAnalyzerStatus(AnalyzerConnectionStatus.Offline);
            }
            finally
            {
                _isCheckingAnalyzerStatus = false;
            }
        }

        /// <summary>
        /// Обновление статуса соединения и отправка события при изменении
        /// </summary>
        private void UpdateAnalyzerStatus(AnalyzerConnectionStatus newStatus)
        {
            if (_lastAnalyzerStatus != newStatus)
            {
                _lastAnalyzerStatus = newStatus;
                AnalyzerStatusChanged?.Invoke(this, newStatus);
            }
        }
        
        /// <summary>
        /// Обновление статуса сервера на основе ответа
        /// </summary>
        private void UpdateServerStatus<T>(ServerResponse<T> response)
        {
            ServerConnectionStatus newStatus;
            string? statusMessage = null;
            
            // StatusCode 0 means no HTTP response at all; the catch in PollServerAsync builds such
            // a response from an exception.
            if (response.StatusCode == 0)
            {
                // Нет ответа от сервера
                newStatus = ServerConnectionStatus.Offline;
            }
            else if (response.StatusCode >= 400 && response.StatusCode < 500)
            {
                // Ошибки клиента (4xx) - сервер работает, но есть проблемы с запросом
                newStatus = ServerConnectionStatus.Online;
                statusMessage = !string.IsNullOrWhiteSpace(response.Message) 
                    ? response.Message 
                    : $"Ошибка {response.StatusCode}";
            }
            else
            {
                // Успешный ответ или другие коды (2xx, 3xx)
                newStatus = ServerConnectionStatus.Online;
            }

            // Отправляем событие только при изменении статуса или сообщения
            if (_lastServerStatus != newStatus || _lastServerMessage != statusMessage)
            {
                _lastServerStatus = newStatus;
                _lastServerMessage = statusMessage;
                
                ServerStatusChanged?.Invoke(this, new ServerStatusInfo
                {
                    Status = newStatus,
                    Message = statusMessage,
                    StatusCode = response.StatusCode > 0 ? response.StatusCode : (int?)null
                });
            }
        }
        
        /// <summary>
        /// Проверяет, является ли ошибка ошибкой соединения
        /// </summary>
        private bool IsConnectionError(Exception ex, string? errorCode)
        {
            if (ex == null) return false;
            
            // Проверяем по типу исключения
            if (ex is SocketException || ex is TimeoutException)
            {
                return true;
            }
            
            // Проверяем по коду ошибки
            if (!string.IsNullOrEmpty(errorCode))
            {
                // Codes with the "CACErr" prefix count as connection failures even when the
                // exception type itself does not.
                if (errorCode.StartsWith("CACErr")) // Ошибки связи с анализатором
                {
                    return true;
                }
            }
            
            // Проверяем inner exception
            if (ex.InnerException != null)
            {
                // Recurses down the InnerException chain with the same code, so a SocketException
                // wrapped in another exception still counts.
                return IsConnectionError(ex.InnerException, errorCode);
            }
            
            return false;
        }

        /// <summary>
        /// Логирование ошибки сервера с защитой от спама
        /// </summary>
        private void LogServerErrorIfNeeded(string errorText)
        {
            // Blank text is dropped without updating the last message or time.
            if (string.IsNullOrWhiteSpace(errorText))
                return;
                
            var now = DateTime.UtcNow;
            var timeSinceLastError = now - _lastServerErrorAtUtc;
            // An error is logged when its text differs from the last one or when 5 minutes have
            // passed, e.g. the same timeout every 10 s is logged once per 5 minutes, while
            // alternating texts are logged every time.
            bool shouldLog = !string.Equals(_lastServerErrorMessage, errorText, StringComparison.Ordinal) 
                || timeSinceLastError >= TimeSpan.FromMinutes(ServerErrorLogIntervalMinutes);
            
            if (shouldLog)
            {
                _lastServerErrorMessage = errorText;
                _lastServerErrorAtUtc = now;
                OnStatusChanged($"Ошибка сервера: {errorText}");
            }
        }

        /// <summary>
        /// Публичный метод запроса заданий с сервера (для ручного вызова из UI)
        /// </summary>
        public async Task<ServerResponse<List<RequestPost>>> RequestOrdersAsync()
        {
            return await PollServerAsync();
        }

        /// <summary>
        /// Опрос серверной части и получение новых заданий
        /// </summary>
        private async Task<ServerResponse<List<RequestPost>>> PollServerAsync()
        {
            try
            {
                OnStatusChanged("Опрос серверной части...");

                // Получаем задания с сервера
                var response = await _serverClient.GetPendingOrdersAsync();

                // Обновляем статус сервера
                UpdateServerStatus(response);

                // Ошибки клиента (4xx) - комментарий показывается в UI через UpdateServerStatus
                // Дополнительно логируем для отладки, но без спама
                if (response.StatusCode >= 400 && response.StatusCode < 500)
                {
                    var errorText = !string.IsNullOrWhiteSpace(response.Message)
                        ? response.Message
                        : $"Ошибка {response.StatusCode}";
                    LogServerErrorIfNeeded(errorText);
                }
                // Ошибки сервера (5xx)
                else if (response.StatusCode >= 500)
                {
                    var errorText = !string.IsNullOrWhiteSpace(response.Message)
                        ? response.Message
                        : $"Ошибка сервера (код {response.StatusCode})";
                    LogServerErrorIfNeeded(errorText);
                }
                // Нет ответа от сервера
                else if (response.StatusCode == 0)
                {
                    var errorText = !string.IsNullOrWhiteSpace(response.Message)
                        ? response.Message
                        : "Нет ответа от сервера";
                    LogServerErrorIfNeeded(errorText);
                }

                // Only a successful response with a non-empty list enqueues orders; errors and
                // empty lists only refresh statistics.
                if (response.IsSuccess && response.Data != null && response.Data.Count > 0)
                {
                    foreach (var order in response.Data)
                    {
                        // Проверяем, нет ли уже этого задания
                        // AddOrderAsync is false when a concurrent poll queued the order first
                        if (!_orderQueue.ContainsOrder(order.UritId) && await _orderQueue.AddOrderAsync(order))
                        {
                            OnStatusChanged($"Добавлено задание: {order.Uuid}");

                            // Отправляем задание на анализатор
                            _ = Task.Run(async () => await SendOrderToAnalyzerAsync(order));
                        }
                    }
                }

                OnStatisticsChanged();
                return response;
            }
            catch (Exception ex)
            {
                // Exceptions are turned into a StatusCode 0 response so RequestOrdersAsync callers
                // always get a result instead of an exception.
                var errorResponse = new ServerResponse<List<RequestPost>>
                {
                    IsSuccess = false,
                    StatusCode = 0,
                    Data = new List<RequestPost>(),
                    Message = ex.Message
                };
                
                // Обновляем статус сервера при ошибке соединения
                UpdateServerStatus(errorResponse);
                
                OnErrorOccurred(ex, new ErrorContext { ErrorCode = "CWSErr002" });
                
                return errorResponse;
            }
        }

        /// <summary>
        /// Отправка задания на анализатор
        /// </summary>
        private async Task SendOrderToAnalyzerAsync(RequestPost order)
        {
            // Увеличиваем счетчик активных операций
            lock (_analyzerOperationLock)
            {
                // Counted under _analyzerOperationLock so OnAnalyzerStatusCheckTimer skips its
                // connection test while any order is in flight; the decrement in finally keeps the
                // count balanced even when sending throws.
                _activeAnalyzerOperations++;
            }
            
            try
            {
                OnStatusChanged($"Отправка задания {order.Uuid} на анализатор...");

                // Обновляем статус в очереди
                await _orderQueue.UpdateOrderStatusAsync(order.UritId, OrderQueueManager.STATUS_SENT);

                // Проверяем наличие HL7 сообщения
                if (string.IsNullOrEmpty(order.Hl7Message))
                {
                    var errorMsg = $"HL7 сообщение отсутствует для задания UUID={order.Uuid}, uritId={order.UritId}";
                    Debug.WriteLine($"=== Ошибка отправки задания ===");
                    Debug.WriteLine(errorMsg);
                    
                    await _orderQueue.UpdateOrderStatusAsync(order.UritId, OrderQueueManager.STATUS_ERROR, 
                        errorMsg);
                    
                    OnStatusChanged($"Ошибка: {errorMsg}");
                    OnErrorOccurred(new InvalidOperationException(errorMsg), 
                        new ErrorContext 
                        { 
                            ErrorCode = "CWSErr001",
                            Uuid = order.Uuid,
                            UritId = order.UritId
                        });
                    return;
                }

                // Отправляем задание на анализатор
                var omlMessage = System.Text.Encoding.UTF8.GetBytes(order.Hl7Message);
                var response = await _analyzerClient.SendOrderAsync(omlMessage);

                // Обрабатываем ответ
                if (response.Status == "AA")
                {
                    await _orderQueue.UpdateOrderStatusAsync(order.UritId, OrderQueueManager.STATUS_ACKED);
                    OnStatusChanged($"Задание {order.Uuid} подтверждено анализатором");
                }
                else
                {
                    var errorMsg = $"Отклонено анализатором: {response.Status}";
                    if (!string.IsNullOrEmpty(response.ErrorMessage))
                    {
                        errorMsg += $" - {response.ErrorMessage}";
                    }
                    await _orderQueue.UpdateOrderStatusAsync(order.UritId, OrderQueueManager.STATUS_ERROR, 
                        errorMsg);
                    OnStatusChanged($"Задание {order.Uuid} отклонено анализатором: {response.Status}");
                }

                OnStatisticsChanged();
                
                // Успешная отправка - анализатор доступен
                UpdateAnalyzerStatus(AnalyzerConnectionStatus.Online);
            }
            catch (Exception ex)
            {
                await _orderQueue.UpdateOrderStatusAsync(order.UritId, OrderQueueManager.STATUS_ERROR, 
                    ex.Message);
                OnErrorOccurred(ex, new ErrorContext 
                { 
                    ErrorCode = "CWSErr004",
                    Uuid = order.Uuid,
                    UritId = order.UritId,
                    Hl7Message = !string.IsNullOrEmpty(order.Hl7Message) 
                        ? System.Text.Encoding.UTF8.GetBytes(order.Hl7Message) 
                        : null
                });
                
                // Анализатор считается недоступным только при ошибке соединения
                if (IsConnectionError(ex, "CWSErr004"))
                {
                    UpdateAnalyzerStatus(AnalyzerConnectionStatus.Offline);
                }
            }
            finally
            {
                // Уменьшаем счетчик активных операций
                lock (_analyzerOperationLock)
                {
                    _activeAnalyzerOperations--;
                }
            }
        }

        /// <summary>
        /// Обработчик события получения результатов
        /// </summary>
        private async void OnResultReceived(object? sender, C10AnalyzerServer.C10ResultReceivedEventArgs e)
        {
            var result = e.Result;
            try
            {
                OnStatusChanged($"Получены результаты: UUID={result.Uuid}, uritId={result.UritId}");
                
                // Сохраняем результат в БД, если репозиторий инициализирован
                if (_resultRepository != null)
                {
                    try
                    {
                        // A failure to save locally is reported but does not stop forwarding; the
                        // result is still sent to the server below.
                        await _resultRepository.SaveC10ResultAsync(
                            result,
                            _config.EquipmentId,
                            e.RawHl7Message,
                            e.AckResponse);
                        Debug.WriteLine($"Результат успешно сохранён в БД: UUID={result.Uuid}, uritId={result.UritId}");
                    }
                    catch (AnalyzerGateway.C10.Core.Data.DatabaseException dbEx)
                    {
                        // Сохраняем ошибку в БД
                        OnErrorOccurred(dbEx, new ErrorContext
                        {
                            ErrorCode = dbEx.ErrorCode,
                            Uuid = result?.Uuid,
                            UritId = result?.UritId ?? 0,
                            Hl7Message = e.RawHl7Message
                        });
                        // Продолжаем выполнение - пытаемся отправить на сервер даже если не удалось сохранить в БД
                    }
                    catch (Exception dbEx)
                    {
                        // Ошибка сохранения в БД - критическая, но не блокирует отправку на сервер
                        Debug.WriteLine($"=== Ошибка сохранения результата в БД ===");
                        Debug.WriteLine($"Ошибка: {dbEx.Message}");
                        Debug.WriteLine($"UUID: {result?.Uuid ?? "Unknown"}, uritId: {result?.UritId ?? 0}");
                        if (e.RawHl7Message != null)
                        {
                            string rawData = System.Text.Encoding.UTF8.GetString(e.RawHl7Message);
                            Debug.WriteLine($"Сырые данные: {rawData}");
                        }
                        
                        // Логируем ошибку в БД как критическую (если БД доступна)
                        OnErrorOccurred(dbEx, new ErrorContext
                        {
                            ErrorCode = "CWSErr003", // Критическая ошибка сохранения
                            Uuid = result?.Uuid,
                            UritId = result?.UritId ?? 0,
                            Hl7Message = e.RawHl7Message
                        });
                    }
                }

                // Проверяем, не пусто ли HL7 сообщение перед отправкой на сервер
                if (e.RawHl7Message == null || e.RawHl7Message.Length == 0)
                {
                    OnStatusChanged($"HL7 сообщение пусто для UUID={result.Uuid}, uritId={result.UritId}. Пропускаем отправку на сервер.");
                    Debug.WriteLine($"⚠️ HL7 сообщение пусто для UUID={result.Uuid}, uritId={result.UritId}. Пропускаем отправку на сервер.");
                    return;
                }

                // Отправляем результаты на серверную часть
                var response = await _serverClient.SendHl7MessageAsync(e.RawHl7Message);

                // Обновляем статус сервера
                UpdateServerStatus(response);

                if (response.IsSuccess)
                {
                    OnStatusChanged($"Результаты успешно отправлены на серверную часть: {result.Uuid}");

                    // Удаляем задание из очереди (результаты получены)
                    await _orderQueue.RemoveOrderAsync(result.UritId);
                }
                else
                {
                    var errorDetails = response.Message ?? "Unknown error";
                    OnStatusChanged($"Ошибка отправки результатов: {errorDetails}");
                    Debug.WriteLine($"❌ Ошибка отправки результатов: StatusCode={response.StatusCode}, Message={response.Message}");
                }

                OnStatisticsChanged();
            }
            catch (Exception ex)
            {
                OnErrorOccurred(ex, new ErrorContext 
                { 
                    ErrorCode = "CWSErr004",
                    Uuid = result?.Uuid,
                    UritId = result?.UritId ?? 0,
                    Hl7Message = e.RawHl7Message
                });
            }
        }

        /// <summary>
        /// Обработчик события ошибки парсинга
        /// </summary>
        private async void OnParseError(object? sender, C10AnalyzerServer.C10ParseErrorEventArgs e)
        {
            try
            {
                OnStatusChanged($"Ошибка парсинга OUL^R22: {e.Exception?.Message ?? "Unknown error"}");

                // Сохраняем сырые данные в БД, даже если парсинг не удался
                if (_resultRepository != null && e.RawHl7Message != null)
                {
                    try
                    {
                        await _resultRepository.SaveRawDataOnParseErrorAsync(
                            e.RawHl7Message,
                            _config.EquipmentId,
                            e.Exception);
                        OnStatusChanged($"Сырые данные сохранены в БД несмотря на ошибку парсинга");
                    }
                    catch (DatabaseException dbEx)
                    {
                        OnErrorOccurred(dbEx, new ErrorContext
                        {
                            ErrorCode = dbEx.ErrorCode,
                            Hl7Message = e.RawHl7Message
                        });
                    }
                    catch (Exception dbEx)
                    {
                        Debug.WriteLine($"Ошибка сохранения сырых данных в БД: {dbEx.Message}");
                        OnErrorOccurred(dbEx, new ErrorContext
                        {
                            ErrorCode = "CWSErr003",
                            Hl7Message = e.RawHl7Message
                        });
                    }
                }

                // Сохраняем сырые данные в лог
                if (e.RawHl7Message != null)
                {
                    string rawData = System.Text.Encoding.UTF8.GetString(e.RawHl7Message);
                    Debug.WriteLine($"=== Ошибка парсинга OUL^R22 ===");
                    Debug.WriteLine($"Ошибка: {e.Exception?.Message ?? "Unknown"}");
                    Debug.WriteLine($"Сырые данные: {rawData}");
                }

                // Reported after any save attempt, so a parse error always raises CHPErr001
                // whether or not the raw data was stored.
                OnErrorOccurred(e.Exception ?? new Exception("Parse error"), new ErrorContext 
                { 
                    ErrorCode = "CHPErr001",
                    Hl7Message = e.RawHl7Message
                });
            }
            catch (Exception ex)
            {
                OnErrorOccurred(ex, new ErrorContext { ErrorCode = "CHPErr001" });
            }
        }

        /// <summary>
        /// Обработчик ошибки сервера результатов
        /// </summary>
        private void OnAnalyzerServerError(object? sender, Exception ex)
        {
            OnErrorOccurred(ex, new ErrorContext { ErrorCode = "CASErr001" });
        }

        /// <summary>
        /// Вызывает событие изменения статуса
        /// </summary>
        private void OnStatusChanged(string message)
        {
            StatusChanged?.Invoke(this, message);
        }

        /// <summary>
        /// Вызывает событие изменения статистики
        /// </summary>
        private void OnStatisticsChanged()
        {
            // Statistics may come from the database, so they are gathered off the calling thread;
            // StatisticsChanged is therefore raised on a thread-pool thread and UI subscribers
            // must marshal back.
            _ = Task.Run(async () =>
            {
                try
                {
                    var stats = await _orderQueue.GetStatisticsAsync();
                    StatisticsChanged?.Invoke(this, new OrderQueueStatistics
                    {
                        Total = stats.Total,
                        New = stats.New,
                        Sent = stats.Sent,
                        Acked = stats.Acked,
                        Error = stats.Error
                    });
                }
                catch (Exception ex)
                {
                    OnErrorOccurred(ex, new ErrorContext { ErrorCode = "CWSErr005" });
                }
            });
        }

        /// <summary>
        /// Вызывает событие ошибки
        /// </summary>
        private void OnErrorOccurred(Exception ex, ErrorContext? context = null)
        {
            ErrorOccurred?.Invoke(this, ex);
            // Both events fire for every error; a null context is replaced by an empty one so
            // subscribers never receive null.
            ErrorOccurredWithContext?.Invoke(this, (ex, context ?? new ErrorContext()));
        }

        /// <summary>
        /// Освобождение ресурсов
        /// </summary>
        public void Dispose()
        {
            // Stop comes first so timers and the result server halt before the clients they use
            // are disposed.
            Stop();
            _serverClient?.Dispose();
            _analyzerClient?.Dispose();
            _analyzerServer?.Dispose();
        }
    }

    /// <summary>
    /// Менеджер очереди заданий
    /// </summary>
    public class OrderQueueManager
    {
        private readonly Dictionary<long, OrderItem> _orders = new Dictionary<long, OrderItem>();
        private readonly object _lock = new object();
        private readonly IOrderRepository? _orderRepository;

        public const string STATUS_NEW = "NEW";
        public const string STATUS_SENT = "SENT";
        public const string STATUS_ACKED = "ACKED";
        public const string STATUS_ERROR = "ERROR";

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="orderRepository">Репозиторий для сохранения заданий в БД (опционально)</param>
        public OrderQueueManager(IOrderRepository? orderRepository = null)
        {
            _orderRepository = orderRepository;
            
            // При запуске загружаем задания из БД
            if (_orderRepository != null)
            {
                // Loading runs in the background, so right after construction the queue may be
                // empty and ContainsOrder can miss orders that are still loading.
                _ = Task.Run(async () => await LoadOrdersFromDatabaseAsync());
            }
        }

        /// <summary>
        /// Загрузка заданий из БД при запуске
        /// </summary>
        private async Task LoadOrdersFromDatabaseAsync()
        {
            try
            {
                var orders = await _orderRepository!.GetNewOrdersAsync();
                lock (_lock)
                {
                    foreach (var order in orders)
                    {
                        // Orders already added in memory before loading finishes take precedence
                        // over database copies.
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
                System.Diagnostics.Debug.WriteLine($"Ошибка загрузки заданий из БД: {ex.Message}");
                // Продолжаем работу с пустой очередью
            }
        }

        /// <summary>
        /// Добавление задания в очередь
        /// </summary>
        public async Task<bool> AddOrderAsync(RequestPost order)
        {
            if (order == null)
                throw new ArgumentNullException(nameof(order));

            // Сохраняем в БД, если репозиторий доступен
            if (_orderRepository != null)
            {
                try
                {
                    // The database write happens before the in-memory add and its failures are
                    // swallowed, so the in-memory queue is kept even when persistence fails.
                    await _orderRepository.SaveOrderAsync(order);
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"Ошибка сохранения задания в БД: {ex.Message}");
                    // Продолжаем работу, даже если не удалось сохранить в БД
                }
            }

            // Сохраняем в памяти
            lock (_lock)
            {
                // Adding an existing UritId is ignored in memory and returns false, leaving its
                // current status as it was.
                if (!_orders.ContainsKey(order.UritId))
                {
                    _orders[order.UritId] = new OrderItem
                    {
                        Order = order,
                        Status = STATUS_NEW,
                        AddedAt = DateTime.Now
                    };
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Получение новых заданий
        /// </summary>
        public List<RequestPost> GetNewOrders()
        {
            lock (_lock)
            {
                return _orders.Values
                    .Where(o => o.Status == STATUS_NEW)
                    .Select(o => o.Order)
                    .ToList();
            }
        }

        /// <summary>
        /// Обновление статуса задания
        /// </summary>
        public async Task UpdateOrderStatusAsync(long uritId, string status, string? errorMessage = null)
        {
            // Обновляем в БД, если репозиторий доступен
            if (_orderRepository != null)
            {
                try
                {
                    await _orderRepository.UpdateOrderStatusAsync(uritId, status, errorMessage);
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"Ошибка обновления статуса в БД: {ex.Message}");
                    // Продолжаем работу, даже если не удалось обновить в БД
                }
            }

            // Обновляем в памяти
            lock (_lock)
            {
                // Updating an unknown UritId changes only the database row, if there is one;
                // nothing is added in memory.
                if (_orders.ContainsKey(uritId))
                {
                    _orders[uritId].Status = status;
                    _orders[uritId].UpdatedAt = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// Удаление задания из очереди
        /// </summary>
        public async Task RemoveOrderAsync(long uritId)
        {
            // Удаляем из БД, если репозиторий доступен
            if (_orderRepository != null)
            {
                try
                {
                    await _orderRepository.DeleteOrderAsync(uritId);
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"Ошибка удаления задания из БД: {ex.Message}");
                    // Продолжаем работу, даже если не удалось удалить из БД
                }
            }

            // Удаляем из памяти
            lock (_lock)
            {
                _orders.Remove(uritId);
            }
        }

        /// <summary>
        /// Получение статистики очереди
        /// </summary>
        public async Task<OrderQueueStatistics> GetStatisticsAsync()
        {
            // Пытаемся получить статистику из БД, если репозиторий доступен
            if (_orderRepository != null)
            {
                // Database counts take precedence; memory is used only when there is no repository
                // or the query throws, so the two sources can disagree.
                try
                {
                    var dbStats = await _orderRepository.GetStatisticsAsync();
                    
                    return new OrderQueueStatistics
                    {
                        Total = dbStats.Total, // Используем данные из БД
                        New = dbStats.New,
                        Sent = dbStats.Sent,
                        Acked = dbStats.Acked,
                        Error = dbStats.Error
                    };
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"Ошибка получения статистики из БД: {ex.Message}");
                    // Fallback на статистику из памяти
                }
            }

            // Статистика из памяти
            lock (_lock)
            {
                return new OrderQueueStatistics
                {
                    Total = _orders.Count,
                    New = _orders.Values.Count(o => o.Status == STATUS_NEW),
                    Sent = _orders.Values.Count(o => o.Status == STATUS_SENT),
                    Acked = _orders.Values.Count(o => o.Status == STATUS_ACKED),
                    Error = _orders.Values.Count(o => o.Status == STATUS_ERROR)
                };
            }
        }
        
        /// <summary>
        /// Проверка наличия задания в очереди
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
        public RequestPost Order { get; set; } = null!;
        public string Status { get; set; } = null!;
        public DateTime AddedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }

    /// <summary>
    /// Статистика очереди заданий
    /// </summary>
    public class OrderQueueStatistics
    {
        public int Total { get; set; }
        public int New { get; set; }
        public int Sent { get; set; }
        public int Acked { get; set; }
        public int Error { get; set; }
    }
}
