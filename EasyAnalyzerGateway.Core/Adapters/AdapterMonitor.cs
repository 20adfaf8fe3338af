/*
 * Polls the adapter by opening a TCP connection to AdapterHost:AdapterPort, every 30 seconds once
 * Start is called, or once via CheckAvailability; both run Check on a pool thread. Check updates
 * IsOnline and raises StatusChanged on that same thread, but only when the result differs from the
 * previous one. It logs a warning when the result is offline.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using EasyAnalyzerGateway.Core.Logging;

namespace EasyAnalyzerGateway.Core.Adapters
{
    /// <summary>
    /// Периодически проверяет доступность адаптера (TCP-подключение к AdapterHost:AdapterPort)
    /// и сообщает об изменении состояния через StatusChanged.
    /// </summary>
    public class AdapterMonitor : IDisposable
    {
        private const int CheckIntervalMs = 30000;
        private const int ConnectTimeoutMs = 5000;

        private readonly AdapterConfiguration _config;
        private readonly ErrorLogger _errorLogger;
        private readonly Timer _timer;
        private bool? _lastStatus;
        /// <summary>
        /// Holds 1 while a check runs; a check that finds it already 1 is dropped, and finally
        /// resets it even when connecting throws.
        /// </summary>
        private int _isChecking;

        public event EventHandler<bool> StatusChanged;

        public bool IsOnline { get; private set; }

        public AdapterMonitor(AdapterConfiguration config, ErrorLogger errorLogger)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _errorLogger = errorLogger;
            // The timer is created stopped; after Start, the first tick comes only after a full 30
            // s interval.
            _timer = new Timer(_ => Check(), null, Timeout.Infinite, Timeout.Infinite);
        }

        public void Start() => _timer.Change(CheckIntervalMs, CheckIntervalMs);

        public void Stop() => _timer.Change(Timeout.Infinite, Timeout.Infinite);

        /// <summary>
        /// Немедленная проверка (в пуле потоков, UI не блокируется)
        /// </summary>
        public void CheckAvailability() => ThreadPool.QueueUserWorkItem(_ => Check());

        private void Check()
        {
            // Проверки не накладываются друг на друга
            if (Interlocked.Exchange(ref _isChecking, 1) == 1)
                return;

            bool isOnline;
            try
            {
                using (var client = new TcpClient())
                {
                    // Wait returns false after 5 s without a connection and throws if the connect
                    // fails; both count as offline, and disposing the client closes the socket of
                    // an unfinished attempt.
                    isOnline = client.ConnectAsync(_config.AdapterHost, _config.AdapterPort).Wait(ConnectTimeoutMs) && client.Connected;
                }
            }
            catch (Exception)
            {
                isOnline = false;
            }
            finally
            {
                Interlocked.Exchange(ref _isChecking, 0);
            }

            // Первое состояние сообщается всегда, дальше - только изменения
            if (_lastStatus == isOnline)
                return;
            _lastStatus = isOnline;
            IsOnline = isOnline;
            if (!isOnline)
                _errorLogger?.LogWarning($"Адаптер {_config.AdapterHost}:{_config.AdapterPort} недоступен");
            StatusChanged?.Invoke(this, isOnline);
        }

        public void Dispose() => _timer.Dispose();
    }
}
