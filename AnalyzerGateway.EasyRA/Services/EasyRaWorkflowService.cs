/*
 * Polls the server for pending orders on a timer, adds new ones to OrderQueueManager, and pushes
 * each one to the analyzer over COM with an ASTM exchange: ENQ, then the blocks, then EOT. Start
 * creates the timer and runs one poll at once. Every timer tick and every newly queued order runs
 * on its own thread-pool task, so polls and sends can overlap. A send moves the order's status to
 * SENT and then ACKED, or to ERROR at the first failed step. Failures are logged through
 * ErrorLogger with config and order details and are raised through ErrorOccurredWithContext.
 * StatusChanged and StatisticsChanged are raised from background threads.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AnalyzerGateway.EasyRA.Astm;
using AnalyzerGateway.EasyRA.Clients;
using AnalyzerGateway.EasyRA.Configuration;
using AnalyzerGateway.EasyRA.Communication;
using AnalyzerGateway.EasyRA.Constants;
using EasyAnalyzerGateway.Core.Data;
using EasyAnalyzerGateway.Core.Logging;
using AnalyzerGateway.EasyRA.Models;
using AnalyzerGateway.EasyRA.Data;

namespace AnalyzerGateway.EasyRA.Services
{
    /// <summary>
    /// Рабочий процесс для EasyRA: опрос сервера → очередь → отправка на анализатор
    /// </summary>
    public class EasyRaWorkflowService : IDisposable
    {
        /// <summary>
        /// Контекст для детализации ошибок
        /// </summary>
        public class ErrorContext
        {
            public string ErrorCode { get; set; }
            public string Uuid { get; set; }
            public long? UritId { get; set; }
            /// <summary>
            /// Set only for failures after the message was built. The log records only its length.
            /// </summary>
            public byte[] AstmMessage { get; set; }
        }
        
        /// <summary>
        /// Событие для лога
        /// </summary>
        public event EventHandler<string> StatusChanged;
        
        /// <summary>
        /// Событие для изменения статистики
        /// </summary>
        public event EventHandler<OrderQueueStatistics> StatisticsChanged;
        
        /// <summary>
        /// Событие для ошибок с полным контекстом
        /// </summary>
        public event EventHandler<(Exception Exception, ErrorContext Context)> ErrorOccurredWithContext;
        
        private readonly EasyRaConfiguration _config;
        private readonly ServerApiClient _serverClient;
        private readonly OrderQueueManager _orderQueue;
        private readonly IComOrderSender _comSender;
        private readonly IOrderRepository _orderRepository;
        private readonly ErrorLogger _errorLogger;
        
        private Timer _pollingTimer;
        /// <summary>
        /// A plain flag that the timer callback reads. Stop clears it so that ticks already in
        /// flight do nothing.
        /// </summary>
        private bool _isRunning;
        /// <summary>
        /// Changed only under _sendLock, going up at the start of each send and down in its finally
        /// block.
        /// </summary>
        private int _activeSendCount = 0;
        private readonly object _sendLock = new object();
        
        /// <summary>
        /// Процесс запущен
        /// </summary>
        public bool IsRunning => _isRunning;
        
        /// <summary>
        /// Every dependency is required, and a null argument throws ArgumentNullException.
        /// </summary>
        public EasyRaWorkflowService(
            EasyRaConfiguration config,
            ServerApiClient serverClient,
            OrderQueueManager orderQueue,
            IComOrderSender comSender,
            IOrderRepository orderRepository,
            ErrorLogger errorLogger)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _serverClient = serverClient ?? throw new ArgumentNullException(nameof(serverClient));
            _orderQueue = orderQueue ?? throw new ArgumentNullException(nameof(orderQueue));
            _comSender = comSender ?? throw new ArgumentNullException(nameof(comSender));
            _orderRepository = orderRepository ?? throw new ArgumentNullException(nameof(orderRepository));
            _errorLogger = errorLogger ?? throw new ArgumentNullException(nameof(errorLogger));
        }

        /// <summary>
        /// Запустить процесс
        /// </summary>
        public void Start()
        {
            if (_isRunning)
                return;

            // Without a server URL the process stays stopped with _isRunning false, so Start can
            // be called again after the config is fixed.
            if (string.IsNullOrWhiteSpace(_config.ServerBaseUrl))
            {
                OnStatusChanged("URL сервера не задан — опрос отключён");
                return;
            }

            _isRunning = true;
            
            // Запускаем периодический опрос сервера
            int intervalMs = GetPollingIntervalMs();
            // The first tick comes only after one full interval, which is why a poll is also
            // started immediately below.
            _pollingTimer = new Timer(OnPollingTimer, null, intervalMs, intervalMs);
            
            OnStatusChanged("Опрос сервера запущен");
            
            // Первый опрос сразу
            System.Threading.Tasks.Task.Run(() => PollServerAsync());
        }
        
        /// <summary>
        /// Остановить процесс
        /// </summary>
        public void Stop()
        {
            if (!_isRunning)
                return;

            _isRunning = false;
            // Disposing the timer does not cancel polls or sends that are already running. They
            // finish on their own.
            _pollingTimer?.Dispose();
            _pollingTimer = null;
            
            OnStatusChanged("Рабочий процесс остановлен");
        }

        private int GetPollingIntervalMs()
        {
            // По умолчанию 30 секунд, если не указано в конфигурации
            int intervalSeconds = _config.PollingIntervalSeconds;
            // A value below the minimum falls back to the default rather than being raised to the
            // minimum. Values above the maximum are capped, and the result is in milliseconds for
            // the Timer.
            if (intervalSeconds < EasyRaConstants.MIN_POLLING_INTERVAL_SECONDS)
                intervalSeconds = EasyRaConstants.DEFAULT_POLLING_INTERVAL_SECONDS; // Минимум 5 секунд
            if (intervalSeconds > EasyRaConstants.MAX_POLLING_INTERVAL_SECONDS)
                intervalSeconds = EasyRaConstants.MAX_POLLING_INTERVAL_SECONDS; // Максимум 5 минут
            
            return intervalSeconds * 1000; // Переводим в миллисекунды
        }

        /// <summary>
        /// Обработчик таймера опроса сервера
        /// </summary>
        private void OnPollingTimer(object state)
        {
            if (!_isRunning)
                return;

            // Polls are not serialized: a poll that takes longer than the interval can overlap the
            // next one; ContainsOrder and AddOrderAsync's result keep the same order from being
            // queued twice.
            System.Threading.Tasks.Task.Run(() => PollServerAsync());
        }

        /// <summary>
        /// Запросить задания с сервера и добавить их в очередь
        /// </summary>
        public async Task<ServerResponse<List<RequestPost>>> RequestOrdersAsync()
        {
            return await PollServerAsync();
        }
        
        /// <summary>
        /// Запросить задания с сервера и добавить их в очередь
        /// </summary>
        private async Task<ServerResponse<List<RequestPost>>> PollServerAsync()
        {
            try
            {
                OnStatusChanged("Опрос сервера...");
                
                var response = await _serverClient.GetPendingOrdersAsync();
                if (!response.IsSuccess)
                {
                    string responseMessage = string.IsNullOrWhiteSpace(response.Message)
                        ? "Неизвестная ошибка"
                        : response.Message;
                    string logMessage = $"Ошибка опроса сервера заказов. HTTP={response.StatusCode}, URL={_config?.ServerBaseUrl ?? "N/A"}, Message={responseMessage}";

                    // Client errors (4xx) are logged as warnings and all other failures as errors,
                    // both under RAErr015. The method then carries on to refresh statistics and
                    // returns the failed response.
                    if (response.StatusCode >= 400 && response.StatusCode < 500)
                        _errorLogger.LogWarning(logMessage, "RAErr015");
                    else
                        _errorLogger.LogError(logMessage, "RAErr015");

                    OnStatusChanged($"Ошибка опроса сервера: {responseMessage}");
                }
                
                if (response.IsSuccess && response.Data != null && response.Data.Count > 0)
                {
                    foreach (var order in response.Data)
                    {
                        // Проверяем, нет ли уже этого задания в очереди
                        if (!_orderQueue.ContainsOrder(order.UritId))
                        {
                            try
                            {
                                // False when a concurrent poll queued the order first
                                if (!await _orderQueue.AddOrderAsync(order))
                                    continue;
                                OnStatusChanged($"Добавлено задание: {order.Uuid}");
                                
                                // Автоматически отправляем задание на анализатор
                                // Запускаем асинхронно, не блокируя дальнейшую обработку
                                System.Threading.Tasks.Task.Run(() => SendOrderToAnalyzerAsync(order));
                            }
                            catch (DatabaseException dbEx)
                            {
                                // A DatabaseException keeps its own error code, and any other
                                // exception is reported as RAErr017. Either way the loop moves on
                                // to the next order.
                                OnError(dbEx, new ErrorContext 
                                { 
                                    ErrorCode = dbEx.ErrorCode, 
                                    Uuid = order.Uuid, 
                                    UritId = order.UritId 
                                });
                            }
                            catch (Exception ex)
                            {
                                OnError(ex, new ErrorContext 
                                { 
                                    ErrorCode = "RAErr017", 
                                    Uuid = order.Uuid, 
                                    UritId = order.UritId 
                                });
                            }
                        }
                    }
                }
                
                // Runs after every poll that reaches this point, whether it succeeded or not.
                OnStatisticsChanged();
                return response;
            }
            catch (Exception ex)
            {
                OnError(ex, new ErrorContext { ErrorCode = "RAErr015" });
                // Callers get a failed response with StatusCode 0 and an empty list instead of an
                // exception.
                return new ServerResponse<List<RequestPost>>
                {
                    IsSuccess = false,
                    StatusCode = 0,
                    Data = new List<RequestPost>(),
                    Message = ex.Message
                };
            }
        }
        
        /// <summary>
        /// Отправить задание на анализатор по ASTM + COM
        /// </summary>
        private async Task SendOrderToAnalyzerAsync(RequestPost order)
        {
            // Увеличиваем счетчик активных отправок
            lock (_sendLock)
            {
                _activeSendCount++;
            }
            
            try
            {
                OnStatusChanged($"Отправка задания {order.Uuid} на анализатор...");
                
                // Обновляем статус на SENT
                try
                {
                    // SENT is recorded before the COM port is touched. A DatabaseException here
                    // stops the send without marking the order ERROR.
                    await _orderQueue.UpdateOrderStatusAsync(order.UritId, "SENT");
                }
                catch (DatabaseException dbEx)
                {
                    OnError(dbEx, new ErrorContext 
                    { 
                        ErrorCode = dbEx.ErrorCode, 
                        Uuid = order.Uuid, 
                        UritId = order.UritId 
                    });
                    return;
                }
                
                // Проверяем COM-доступность
                if (!_comSender.IsAvailable)
                {
                    // The port check comes before the message is built, so this error carries no
                    // ASTM bytes.
                    string errorMsg = "COM-порт недоступен";
                    await _orderQueue.UpdateOrderStatusAsync(order.UritId, "ERROR", errorMsg);
                    OnError(new InvalidOperationException(errorMsg), new ErrorContext
                    {
                        ErrorCode = "RAErr021",
                        Uuid = order.Uuid,
                        UritId = order.UritId
                    });
                    return;
                }
                
                // Формируем ASTM-сообщение
                byte[] astmBytes;
                try
                {
                    string astmText = EasyRaAstmBuilder.BuildOrderMessage(order);
                    astmBytes = EasyRaAstmBuilder.WrapInAstmFrames(astmText);
                }
                catch (Exception ex)
                {
                    // A failure to build or frame the message marks the order ERROR with the
                    // exception text, under RAErr020.
                    await _orderQueue.UpdateOrderStatusAsync(order.UritId, "ERROR", ex.Message);
                    OnError(ex, new ErrorContext
                    {
                        ErrorCode = "RAErr020",
                        Uuid = order.Uuid,
                        UritId = order.UritId
                    });
                    return;
                }
                
                // Отправляем ENQ и ждем ACK
                int timeoutMs = _config.TimeoutMs > 0 ? _config.TimeoutMs : EasyRaConstants.DEFAULT_CONNECTION_TIMEOUT_MS;
                bool ackReceived = await _comSender.SendEnqAndWaitForAckAsync(timeoutMs);
                
                if (!ackReceived)
                {
                    string errorMsg = "Таймаут ожидания ACK после ENQ";
                    await _orderQueue.UpdateOrderStatusAsync(order.UritId, "ERROR", errorMsg);
                    OnError(new TimeoutException(errorMsg), new ErrorContext
                    {
                        ErrorCode = "RAErr021",
                        Uuid = order.Uuid,
                        UritId = order.UritId,
                        AstmMessage = astmBytes
                    });
                    return;
                }

                // Разбиваем ASTM на блоки и отправляем
                List<byte[]> blocks = SplitIntoBlocks(astmBytes);
                foreach (byte[] block in blocks)
                {
                    ackReceived = await _comSender.SendBlockAndWaitForAckAsync(block, timeoutMs);
                    if (!ackReceived)
                    {
                        string errorMsg = "Таймаут ожидания ACK после блока ASTM";
                        await _orderQueue.UpdateOrderStatusAsync(order.UritId, "ERROR", errorMsg);
                        OnError(new TimeoutException(errorMsg), new ErrorContext
                        {
                            ErrorCode = "RAErr021",
                            Uuid = order.Uuid,
                            UritId = order.UritId,
                            AstmMessage = astmBytes
                        });
                        return;
                    }
                }

                bool eotSent = await _comSender.SendEotAsync();
                if (!eotSent)
                {
                    string errorMsg = "Не удалось отправить EOT после ASTM-сообщения";
                    await _orderQueue.UpdateOrderStatusAsync(order.UritId, "ERROR", errorMsg);
                    OnError(new InvalidOperationException(errorMsg), new ErrorContext
                    {
                        ErrorCode = "RAErr021",
                        Uuid = order.Uuid,
                        UritId = order.UritId,
                        AstmMessage = astmBytes
                    });
                    return;
                }
                
                // ACKED is set only after every block was acknowledged and the EOT went out.
                await _orderQueue.UpdateOrderStatusAsync(order.UritId, "ACKED");
                OnStatusChanged($"Задание {order.Uuid} подтверждено анализатором");
                OnStatisticsChanged();
            }
            catch (Exception ex)
            {
                // The status update is wrapped in its own try so that a second failure cannot hide
                // the original exception, which is reported as RAErr016.
                try
                {
                    await _orderQueue.UpdateOrderStatusAsync(order.UritId, "ERROR", ex.Message);
                }
                catch (Exception) { }
                OnError(ex, new ErrorContext 
                { 
                    ErrorCode = "RAErr016", 
                    Uuid = order.Uuid, 
                    UritId = order.UritId 
                });
            }
            finally
            {
                // Уменьшаем счетчик активных отправок
                lock (_sendLock)
                {
                    _activeSendCount--;
                }
            }
        }
        
        /// <summary>
        /// Scans for STX, then looks for ETB or ETX followed, after two bytes (the ASTM frame
        /// checksum), by CR LF. Each block runs from STX through that LF. For example, the bytes
        /// STX '1' 'H' ETX c1 c2 CR LF give one 8-byte block, because the terminator sits at 3 and
        /// 3 - 0 + 5 = 8. Bytes outside frames are skipped. A frame with no terminator before the
        /// end stops the scan, and that frame and everything after it are dropped.
        /// </summary>
        private static List<byte[]> SplitIntoBlocks(byte[] astmBytes)
        {
            var blocks = new List<byte[]>();
            int index = 0;

            while (index < astmBytes.Length)
            {
                if (astmBytes[index] != EasyRaAstmBuilder.STX)
                {
                    index++;
                    continue;
                }

                int nextIndex = index + 1;
                while (nextIndex < astmBytes.Length - 4)
                {
                    if ((astmBytes[nextIndex] == EasyRaAstmBuilder.ETB ||
                         astmBytes[nextIndex] == EasyRaAstmBuilder.ETX) &&
                        astmBytes[nextIndex + 3] == 0x0D &&
                        astmBytes[nextIndex + 4] == 0x0A)
                    {
                        int blockLength = nextIndex - index + 5;
                        byte[] block = new byte[blockLength];
                        Array.Copy(astmBytes, index, block, 0, blockLength);
                        blocks.Add(block);
                        index = nextIndex + 5;
                        break;
                    }

                    nextIndex++;
                }

                if (nextIndex >= astmBytes.Length - 4)
                    break;
            }

            return blocks;
        }
        
        /// <summary>
        /// Обновить статистику
        /// </summary>
        private void OnStatisticsChanged()
        {
            // Runs on a background task. A statistics failure is reported as RAErr018 instead of
            // reaching the caller.
            System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    var stats = await _orderQueue.GetStatisticsAsync();
                    StatisticsChanged?.Invoke(this, stats);
                }
                catch (Exception ex)
                {
                    OnError(ex, new ErrorContext { ErrorCode = "RAErr018" });
                }
            });
        }
        
        /// <summary>
        /// Событие изменения статуса
        /// </summary>
        private void OnStatusChanged(string message)
        {
            StatusChanged?.Invoke(this, message);
        }
        
        /// <summary>
        /// Событие ошибки с контекстом
        /// </summary>
        private void OnError(Exception ex, ErrorContext context)
        {
            // Формируем подробный контекст для лога ошибок
            string contextDetails = BuildErrorContextDetails(context);
            string logMessage = $"{ex.Message}{contextDetails}";

            // Логируем ошибку с подробной информацией
            if (ex is DatabaseException dbEx)
            {
                // For a DatabaseException the extended message is logged instead of Message.
                // Either way the text ends with the context details.
                _errorLogger.LogError($"{dbEx.GetExtendedMessage()}{contextDetails}", dbEx, context?.ErrorCode);
            }
            else
            {
                _errorLogger.LogError(logMessage, ex, context?.ErrorCode);
            }

            // Вызываем событие с полным контекстом
            ErrorOccurredWithContext?.Invoke(this, (ex, context ?? new ErrorContext()));
        }

        /// <summary>
        /// Сформировать расширенный текст контекста ошибки для лога
        /// </summary>
        private string BuildErrorContextDetails(ErrorContext context)
        {
            // Produces text such as " | Context: ... ErrorCode=RAErr021; Uuid=N/A; UritId=N/A;
            // AstmBytes=0;". Only the byte count of the ASTM message is logged, never its
            // contents.
            var details = new System.Text.StringBuilder();
            details.Append(" | Context:");
            details.Append($" ServerBaseUrl={(string.IsNullOrWhiteSpace(_config?.ServerBaseUrl) ? "N/A" : _config.ServerBaseUrl)};");
            details.Append($" ComPort={(string.IsNullOrWhiteSpace(_config?.ComPort) ? "N/A" : _config.ComPort)};");
            details.Append($" BaudRate={(_config != null ? _config.BaudRate.ToString() : "N/A")};");
            details.Append($" TimeoutMs={(_config != null ? _config.TimeoutMs.ToString() : "N/A")};");

            if (context != null)
            {
                details.Append($" ErrorCode={(string.IsNullOrWhiteSpace(context.ErrorCode) ? "N/A" : context.ErrorCode)};");
                details.Append($" Uuid={(string.IsNullOrWhiteSpace(context.Uuid) ? "N/A" : context.Uuid)};");
                details.Append($" UritId={(context.UritId.HasValue ? context.UritId.Value.ToString() : "N/A")};");
                details.Append($" AstmBytes={(context.AstmMessage != null ? context.AstmMessage.Length.ToString() : "0")};");
            }

            return details.ToString();
        }

        /// <summary>
        /// Освободить ресурсы
        /// </summary>
        public void Dispose()
        {
            // Stops polling and then disposes the server client. The queue and the COM sender are
            // not disposed here.
            Stop();
            _serverClient?.Dispose();
        }
    }
}
