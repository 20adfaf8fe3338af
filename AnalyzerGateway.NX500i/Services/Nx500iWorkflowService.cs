using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AnalyzerGateway.NX500i.Clients;
using AnalyzerGateway.NX500i.Communication;
using AnalyzerGateway.NX500i.Configuration;
using AnalyzerGateway.NX500i.Data;
using AnalyzerGateway.NX500i.Protocol;

namespace AnalyzerGateway.NX500i.Services
{
    /// <summary>
    /// Основной рабочий сервис для интеграции Fujifilm NX500i с бэкендом LIS.
    /// </summary>
    public class Nx500iWorkflowService : IDisposable
    {
        /// <summary>
        /// Coordinates order polling, analyzer results and forwarding, and reports status,
        /// statistics and coded errors through events; Dispose also disposes the server client and
        /// analyzer server passed in.
        /// </summary>
        private readonly Nx500iConfiguration _config;
        private readonly ServerApiClient _serverClient;
        private readonly Nx500iAnalyzerServer _analyzerServer;
        private readonly OrderQueueManager _orderQueue;
        private readonly Nx500iResultRepository _resultRepository;

        private Timer _pollingTimer;
        private bool _isRunning;

        public bool IsRunning => _isRunning;

        /// <summary>
        /// Событие изменения статуса для UI.
        /// </summary>
        public event EventHandler<string> StatusChanged;

        /// <summary>
        /// Событие изменения статистики для UI.
        /// </summary>
        public event EventHandler<OrderQueueStatistics> StatisticsChanged;

        /// <summary>
        /// Событие ошибки для UI.
        /// </summary>
        public event EventHandler<Exception> ErrorOccurred;

        /// <summary>
        /// Событие изменения статуса подключения анализатора (для иконки трея).
        /// </summary>
        public event EventHandler<AnalyzerConnectionStatus> AnalyzerStatusChanged;

        /// <summary>
        /// Событие изменения статуса подключения сервера (для иконки трея).
        /// </summary>
        public event EventHandler<ServerStatusInfo> ServerStatusChanged;

        /// <summary>
        /// Событие ошибки с контекстом для BWS логирования.
        /// </summary>
        public event EventHandler<(Exception Exception, ErrorContext Context)> ErrorOccurredWithContext;

        /// <summary>
        /// Информация о статусе сервера.
        /// </summary>
        public class ServerStatusInfo
        {
            public ServerConnectionStatus Status { get; set; }
            public string Message { get; set; }
            public int? StatusCode { get; set; }
        }

        /// <summary>
        /// Контекст ошибки для BWS логирования.
        /// </summary>
        public class ErrorContext
        {
            public string ErrorCode { get; set; }
            public string Uuid { get; set; }
            public long? UritId { get; set; }
            public byte[] Hl7Message { get; set; }
        }

        /// <summary>
        /// The last reported statuses let status events fire only on a change, so a repeated poll
        /// result does not re-raise them.
        /// </summary>
        private AnalyzerConnectionStatus _lastAnalyzerStatus = AnalyzerConnectionStatus.Unknown;
        private ServerConnectionStatus _lastServerStatus = ServerConnectionStatus.Unknown;
        private string _lastServerMessage = null;
        private string _lastServerErrorMessage = null;
        /// <summary>
        /// MinValue makes the first server error always pass the interval check in
        /// LogServerErrorIfNeeded.
        /// </summary>
        private DateTime _lastServerErrorAtUtc = DateTime.MinValue;
        private const int ServerErrorLogIntervalMinutes = 5;

        /// <summary>
        /// Статус подключения анализатора.
        /// </summary>
        public enum AnalyzerConnectionStatus
        {
            Unknown,
            Online,
            Offline
        }

        /// <summary>
        /// Статус подключения сервера.
        /// </summary>
        public enum ServerConnectionStatus
        {
            Unknown,
            Online,
            Offline
        }

        /// <summary>
        /// The result repository is optional; when null, results and raw frames from parse errors
        /// are not saved locally, but results are still forwarded.
        /// </summary>
        public Nx500iWorkflowService(
            Nx500iConfiguration config,
            ServerApiClient serverClient,
            Nx500iAnalyzerServer analyzerServer,
            OrderQueueManager orderQueue,
            Nx500iResultRepository resultRepository = null)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _serverClient = serverClient ?? throw new ArgumentNullException(nameof(serverClient));
            _analyzerServer = analyzerServer ?? throw new ArgumentNullException(nameof(analyzerServer));
            _orderQueue = orderQueue ?? throw new ArgumentNullException(nameof(orderQueue));
            _resultRepository = resultRepository;
            
            // The handlers are attached once here and never detached, so the analyzer server
            // raises events into this service for its whole lifetime.
            _analyzerServer.ConnectionAccepted += OnAnalyzerConnectionAccepted;
            _analyzerServer.ResultReceived += OnResultReceived;
            _analyzerServer.ParseError += OnParseError;
            _analyzerServer.ErrorOccurred += OnAnalyzerServerError;
            _analyzerServer.OrderAcknowledgedByAnalyzer += OnOrderAcknowledgedByAnalyzer;
        }

        /// <summary>
        /// Запускает рабочий сервис.
        /// </summary>
        public void Start()
        {
            // Calling Start twice is a no-op; the flag is set before the listener starts, so a
            // throw from Start leaves the service marked as running.
            if (_isRunning)
                return;

            _isRunning = true;
            _analyzerServer.Start();
            OnStatusChanged($"Ожидание подключения NX500i на порту {_config.Nx500iListenPort}");

            if (_config.PollingIntervalSeconds > 0)
            {
                // Seconds become milliseconds for the timer, for example 30 gives 30000; the first
                // poll is queued below, so the timer's first tick comes one interval later.
                var interval = _config.PollingIntervalSeconds * 1000;
                _pollingTimer = new Timer(OnPollingTimer, null, interval, interval);
                OnStatusChanged("Опрос серверной части запущен");
            }
            else
            {
                OnStatusChanged("Периодический опрос отключён (0 сек)");
            }

            // Первый запрос заданий сразу при старте
            _ = Task.Run(() => PollServerAsync());
        }

        /// <summary>
        /// Останавливает рабочий сервис.
        /// </summary>
        public void Stop()
        {
            if (!_isRunning)
                return;

            _isRunning = false;
            // The timer is disposed but not set to null, so the old instance stays referenced
            // until a later Start replaces it.
            _pollingTimer?.Dispose();
            _analyzerServer.Stop();
            OnStatusChanged("Рабочий процесс остановлен");
            UpdateAnalyzerStatus(AnalyzerConnectionStatus.Unknown);
        }

        /// <summary>
        /// Обрабатывает тик таймера - опрашивает серверную часть.
        /// </summary>
        private void OnPollingTimer(object state)
        {
            // A tick that was already queued when Stop ran still reaches this check and starts no
            // poll.
            if (_isRunning)
            {
                _ = Task.Run(() => PollServerAsync());
            }
        }

        /// <summary>
        /// Обрабатывает событие подключения анализатора.
        /// </summary>
        private void OnAnalyzerConnectionAccepted(object sender, EventArgs e)
        {
            UpdateAnalyzerStatus(AnalyzerConnectionStatus.Online);
        }

        /// <summary>
        /// Обрабатывает событие квитанции анализатора - переводит заказ в статус «analyzing».
        /// </summary>
        private async void OnOrderAcknowledgedByAnalyzer(object sender, long uritId)
        {
            try
            {
                // The acknowledgement moves the order to "analyzing", the value STATUS_SENT holds.
                await _orderQueue.UpdateOrderStatusAsync(uritId, OrderQueueManager.STATUS_SENT);
            }
            catch (Exception ex)
            {
                OnErrorOccurred(ex, new ErrorContext
                {
                    ErrorCode = "BWSErr004", // Ошибка обработки квитанции anal2mid
                    UritId = uritId
                });
            }
        }

        /// <summary>
        /// Обновляет статус анализатора и уведомляет UI.
        /// </summary>
        private void UpdateAnalyzerStatus(AnalyzerConnectionStatus newStatus)
        {
            // Sends an event only on a real change, so the tray icon is not redrawn for every
            // result.
            if (_lastAnalyzerStatus != newStatus)
            {
                _lastAnalyzerStatus = newStatus;
                AnalyzerStatusChanged?.Invoke(this, newStatus);
            }
        }

        /// <summary>
        /// Обновляет статус сервера и уведомляет UI.
        /// </summary>
        private void UpdateServerStatus<T>(ServerResponse<T> response)
        {
            ServerConnectionStatus serverStatus;
            string serverMessage = null;
            
            // Status code 0 means no HTTP response arrived, either from the client or from the
            // catch in PollServerAsync.
            if (response.StatusCode == 0)
            {
                // Ошибка подключения - сервер недоступен
                serverStatus = ServerConnectionStatus.Offline;
            }
            else if (response.StatusCode >= 400 && response.StatusCode < 500)
            {
                // Клиентская ошибка (неверный запрос) - сервер на связи, но есть проблема
                serverStatus = ServerConnectionStatus.Online;
                // Only 4xx answers carry a message into the status, so the 4xx text counts as a
                // change even while the server stays Online.
                serverMessage = !string.IsNullOrWhiteSpace(response.Message) 
                    ? response.Message 
                    : $"Ошибка {response.StatusCode}";
            }
            else
            {
                // Успешный ответ (200) или серверная ошибка (5xx) - сервер на связи
                serverStatus = ServerConnectionStatus.Online;
            }
            
            // Any change in status or message raises the event; for example, an Online 404 and
            // then an Online 200 raise it twice.
            if (_lastServerStatus != serverStatus || _lastServerMessage != serverMessage)
            {
                _lastServerStatus = serverStatus;
                _lastServerMessage = serverMessage;
                ServerStatusChanged?.Invoke(this, new ServerStatusInfo 
                { 
                    Status = serverStatus,
                    Message = serverMessage,
                    StatusCode = response.StatusCode > 0 ? response.StatusCode : (int?)null
                });
            }
        }

        /// <summary>
        /// Определяет, является ли ошибка ошибкой соединения.
        /// </summary>
        private bool IsConnectionError(Exception ex, string errorCode)
        {
            if (ex == null) return false;
            
            // Проверяем типы исключений, которые указывают на проблемы с соединением
            if (ex is System.Net.Sockets.SocketException || 
                ex is System.TimeoutException)
            {
                return true;
            }
            
            // Проверяем код ошибки
            if (!string.IsNullOrEmpty(errorCode))
            {
                // CACErr* - ошибки HttpClient (включая таймауты и отказ в соединении)
                if (errorCode.StartsWith("CACErr"))
                {
                    return true;
                }
            }
            
            // Рекурсивно проверяем внутренние исключения
            if (ex.InnerException != null)
            {
                return IsConnectionError(ex.InnerException, errorCode);
            }
            
            return false;
        }

        private void LogServerErrorIfNeeded(string errorText)
        {
            if (string.IsNullOrWhiteSpace(errorText))
                return;

            // The same text is repeated in the log at most once every 5 minutes; a different text
            // is logged at once and restarts the window.
            var now = DateTime.UtcNow;
            var isSameError = string.Equals(_lastServerErrorMessage, errorText, StringComparison.Ordinal);
            var intervalPassed = (now - _lastServerErrorAtUtc) >= TimeSpan.FromMinutes(ServerErrorLogIntervalMinutes);

            if (!isSameError || intervalPassed)
            {
                _lastServerErrorMessage = errorText;
                _lastServerErrorAtUtc = now;
                OnStatusChanged($"Ошибка сервера: {errorText}");
            }
        }

        /// <summary>
        /// Запрашивает задания для анализа с сервера (публичный метод).
        /// </summary>
        public async Task<ServerResponse<List<Models.RequestPost>>> RequestOrdersAsync()
        {
            // Each public request runs a full poll, with the same queue updates and status events
            // as a timer tick.
            return await PollServerAsync();
        }

        /// <summary>
        /// Опрашивает серверную часть за заданиями.
        /// </summary>
        private async Task<ServerResponse<List<Models.RequestPost>>> PollServerAsync()
        {
            try
            {
                OnStatusChanged("Опрос серверной части...");

                // Получаем ответ от сервера
                var response = await _serverClient.GetPendingOrdersAsync();
                
                // Обновляем статус сервера для UI
                UpdateServerStatus(response);

                // Error codes are grouped as 4xx, then 5xx, then 0; a 2xx or 3xx answer logs
                // nothing here.
                if (response.StatusCode >= 400 && response.StatusCode < 500)
                {
                    var errorText = !string.IsNullOrWhiteSpace(response.Message)
                        ? response.Message
                        : $"Ошибка {response.StatusCode}";

                    LogServerErrorIfNeeded(errorText);
                }
                else if (response.StatusCode >= 500)
                {
                    var errorText = !string.IsNullOrWhiteSpace(response.Message)
                        ? response.Message
                        : $"Ошибка сервера (код {response.StatusCode})";

                    LogServerErrorIfNeeded(errorText);
                }
                else if (response.StatusCode == 0)
                {
                    var errorText = !string.IsNullOrWhiteSpace(response.Message)
                        ? response.Message
                        : "Нет ответа от сервера";

                    LogServerErrorIfNeeded(errorText);
                }

                // Orders are added only when the call succeeded and returned a non-empty list; an
                // empty list changes nothing in the queue.
                if (response.IsSuccess && response.Data != null && response.Data.Count > 0)
                {
                    foreach (var order in response.Data)
                    {
                        // Проверяем, не обработали ли мы уже этот заказ
                        if (!_orderQueue.ContainsOrder(order.UritId))
                        {
                            await _orderQueue.AddOrderAsync(order);
                            OnStatusChanged($"Добавлено задание: {order.Uuid}");
                        }
                    }
                }

                // Statistics are refreshed after every poll, even a failed or empty one.
                OnStatisticsChanged();
                return response;
            }
            catch (Exception ex)
            {
                // При ошибке сервер считается недоступным (код 0)
                var errorResponse = new ServerResponse<List<Models.RequestPost>>
                {
                    IsSuccess = false,
                    StatusCode = 0,
                    Data = new List<Models.RequestPost>(),
                    Message = ex.Message
                };
                UpdateServerStatus(errorResponse);
                
                OnErrorOccurred(ex, new ErrorContext
                {
                    ErrorCode = "BWSErr001", // Ошибка запроса / получения задания
                    Uuid = null,
                    UritId = null,
                    Hl7Message = null
                });
                
                return errorResponse;
            }
        }

        /// <summary>
        /// Обрабатывает полученные результаты.
        /// Порядок: 1) сохраняем результаты в БД, 2) уведомляем UI, 3) обновляем статус в очереди, 4) отправляем на backend, 5) при успехе удаляем заказ из очереди («sent to server»).
        /// </summary>
        private async void OnResultReceived(object sender, Nx500iAnalyzerServer.Nx500iResultReceivedEventArgs e)
        {
            // Receiving a result proves the analyzer is connected, even if the connection event
            // was missed.
            UpdateAnalyzerStatus(AnalyzerConnectionStatus.Online);
            var message = e.Message;
            long uritId = e.UritId;

            try
            {
                // 1. Записываем результаты в БД
                if (_resultRepository != null && e.Hl7Message != null && e.Hl7Message.Length > 0)
                {
                    try
                    {
                        await _resultRepository.SaveNx500iResultAsync(
                            message, uritId, _config.EquipmentId,
                            e.RawFrame, e.Hl7Message);
                    }
                    catch (Exception dbEx)
                    {
                        OnErrorOccurred(dbEx, new ErrorContext
                        {
                            ErrorCode = "BWSErr003", // Ошибка записи в БД
                            UritId = uritId,
                            Hl7Message = e.Hl7Message
                        });
                    }
                }

                // 2. UI: о том, что данные получены
                OnStatusChanged($"Получены результаты: sample={message?.SampleId}, uritId={uritId}");

                // Without HL7 there is nothing to send, so the order stays in its current status
                // and is not removed.
                if (e.Hl7Message == null || e.Hl7Message.Length == 0)
                {
                    OnErrorOccurred(new InvalidOperationException("HL7 сообщение пусто"), new ErrorContext
                    {
                        ErrorCode = "BHPErr001", // Ошибка генерации HL7
                        Uuid = null,
                        UritId = uritId,
                        Hl7Message = null
                    });
                    return;
                }

                // 3. Обновляем статус в очереди на «results received» (до отправки)
                if (uritId > 0)
                    await _orderQueue.UpdateOrderStatusAsync(uritId, OrderQueueManager.STATUS_RESULTS_RECEIVED);

                // 4. Отправляем HL7 на сервер
                var response = await _serverClient.SendHl7MessageAsync(e.Hl7Message);
                
                // Обновляем статус сервера
                UpdateServerStatus(response);

                // 5. UI и очередь после ответа сервера: статус в очереди меняем только при успехе
                if (response.IsSuccess)
                {
                    OnStatusChanged($"Результаты отправлены: uritId={uritId}");
                    // Removing the order also marks it "sent to server" in the repository, so the
                    // same UritId is not re-added from memory state.
                    if (uritId > 0)
                        await _orderQueue.RemoveOrderAsync(uritId);
                }
                else
                {
                    OnErrorOccurred(new Exception(response.Message ?? "Ошибка отправки"), new ErrorContext
                    {
                        ErrorCode = "BWSErr002", // Ошибка отправки HL7
                        Uuid = null,
                        UritId = uritId,
                        Hl7Message = e.Hl7Message
                    });
                }

                OnStatisticsChanged();
            }
            catch (Exception ex)
            {
                // Any exception from the status update or the send, including a status update that
                // failed before sending, is reported with BWSErr002.
                OnErrorOccurred(ex, new ErrorContext
                {
                    ErrorCode = "BWSErr002", // Ошибка отправки HL7
                    Uuid = null,
                    UritId = uritId,
                    Hl7Message = e.Hl7Message
                });
            }
        }

        /// <summary>
        /// Обрабатывает ошибку парсинга сообщения анализатора.
        /// </summary>
        private async void OnParseError(object sender, Nx500iAnalyzerServer.Nx500iParseErrorEventArgs e)
        {
            try
            {
                OnStatusChanged("Ошибка парсинга Fujifilm: " + (e.Exception?.Message ?? "Unknown error"));
                // The raw frame goes into the Hl7Message field of the error context, so error logs
                // get the unparsed bytes.
                OnErrorOccurred(e.Exception ?? new Exception("Parse error"), new ErrorContext
                {
                    ErrorCode = "BHPErr001", // Ошибка парсинга сообщения анализатора
                    Uuid = null,
                    UritId = null,
                    Hl7Message = e.RawFrame
                });

                // Сохраняем сырые данные в БД
                if (_resultRepository != null && e.RawFrame != null)
                {
                    try
                    {
                        await _resultRepository.SaveRawDataOnParseErrorAsync(
                            e.RawFrame, _config.EquipmentId, e.Exception);
                    }
                    catch (Exception dbEx)
                    {
                        OnErrorOccurred(dbEx, new ErrorContext
                        {
                            ErrorCode = "BWSErr003", // Ошибка записи в БД
                            Uuid = null,
                            UritId = null,
                            Hl7Message = e.RawFrame
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                OnErrorOccurred(ex, new ErrorContext
                {
                    ErrorCode = "BHPErr001", // Ошибка парсинга сообщения анализатора
                    Uuid = null,
                    UritId = null,
                    Hl7Message = e?.RawFrame
                });
            }
        }

        /// <summary>
        /// Событие изменения статуса.
        /// </summary>
        private void OnStatusChanged(string message)
        {
            StatusChanged?.Invoke(this, message);
        }

        /// <summary>
        /// Событие изменения статистики.
        /// </summary>
        private void OnStatisticsChanged()
        {
            // Получаем статистику асинхронно, чтобы не блокировать UI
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
                    OnErrorOccurred(ex, new ErrorContext
                    {
                        ErrorCode = "CWSErr005",
                        Uuid = null,
                        UritId = null,
                        Hl7Message = null
                    });
                }
            });
        }

        /// <summary>
        /// Обрабатывает ошибку TCP сервера анализатора.
        /// </summary>
        private void OnAnalyzerServerError(object sender, Exception ex)
        {
            OnErrorOccurred(ex, new ErrorContext
            {
                ErrorCode = "BASErr001",
                Uuid = null,
                UritId = null,
                Hl7Message = null
            });
        }

        /// <summary>
        /// Событие ошибки.
        /// </summary>
        private void OnErrorOccurred(Exception ex, ErrorContext context = null)
        {
            // Both error events fire for every error; a null context becomes an empty one so
            // handlers can skip the null check.
            ErrorOccurred?.Invoke(this, ex);
            ErrorOccurredWithContext?.Invoke(this, (ex, context ?? new ErrorContext()));
        }

        public void Dispose()
        {
            // Stop comes first so the timer is gone before the client it uses is disposed.
            Stop();
            _serverClient?.Dispose();
            _analyzerServer?.Dispose();
        }
    }
}
