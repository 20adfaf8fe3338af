/*
 * Lets the notification code log through delegates from the host program. Each method forwards to
 * its delegate when one was given and does nothing when it was null.
 */
using System;

namespace EasyAnalyzerGateway.ClientNotifications.Logging
{
    public interface IClientNotificationLog
    {
        void Warning(string message);
        /// <summary>
        /// Called with a message, the caught exception and an error code such as "CNPErr001".
        /// </summary>
        void Error(string message, Exception ex, string errorCode);
    }

    /// <summary>
    /// Журнал уведомлений, который передаёт записи в логгер программы.
    /// </summary>
    public sealed class DelegateClientNotificationLog : IClientNotificationLog
    {
        private readonly Action<string> _warning;
        private readonly Action<string, Exception, string> _error;

        public DelegateClientNotificationLog(Action<string> warning, Action<string, Exception, string> error)
        {
            _warning = warning;
            _error = error;
        }

        /// <summary>
        /// A null delegate makes the call do nothing.
        /// </summary>
        public void Warning(string message) => _warning?.Invoke(message);

        public void Error(string message, Exception ex, string errorCode) => _error?.Invoke(message, ex, errorCode);
    }
}
