/*
 * Polls the server for notifications on a thread-pool timer and stores them. Start creates the
 * timer with the first poll right away, and each tick runs PollOnceAsync. The _polling flag makes
 * a tick that arrives during a running poll do nothing. New notices are marshalled to the owner's
 * UI thread for their balloons, and _balloonClickTarget links the last balloon to the click
 * handler. ShowHistory and a balloon click both mark notifications read and call refreshUi, so
 * counters can be updated. Dispose stops the timer and unhooks the balloon click event.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using EasyAnalyzerGateway.ClientNotifications.Api;
using EasyAnalyzerGateway.ClientNotifications.Configuration;
using EasyAnalyzerGateway.ClientNotifications.Data;
using EasyAnalyzerGateway.ClientNotifications.Logging;

namespace EasyAnalyzerGateway.ClientNotifications.Services
{
    /// <summary>
    /// Опрашивает сервер каждые NotificationsPollingIntervalSeconds, пока уведомления включены,
    /// сохраняет новые уведомления, показывает каждое новое визуальное всплывающей подсказкой
    /// на значке в трее (щелчок по ней открывает уведомление) и вызывает refreshUi.
    /// </summary>
    public sealed class ClientNotificationPollingService : IDisposable
    {
        /// <summary>
        /// How long a balloon is requested to stay, in milliseconds.
        /// </summary>
        private const int BalloonTimeoutMs = 10000;

        private readonly IClientNotificationAppConfiguration _config;
        private readonly IClientNotificationTransport _transport;
        private readonly ClientNotificationRepository _repository;
        private readonly IClientNotificationLog _log;
        private readonly Control _owner;
        private readonly NotifyIcon _notifyIcon;
        private readonly Func<string> _appVersion;
        private readonly Action<string> _uiLog;
        private readonly Action _refreshUi;
        /// <summary>
        /// Null when not running; Start and Stop use it to tell whether polling is active.
        /// </summary>
        private System.Threading.Timer _timer;
        /// <summary>
        /// Only the most recently shown balloon's notification is kept; when one poll brings
        /// several, clicking opens the last one.
        /// </summary>
        private ClientNotification _balloonClickTarget;
        /// <summary>
        /// 0 when idle and 1 while a poll runs, changed only through Interlocked.Exchange.
        /// </summary>
        private int _polling;

        public ClientNotificationPollingService(IClientNotificationAppConfiguration config,
            IClientNotificationTransport transport, ClientNotificationRepository repository,
            IClientNotificationLog log, Control owner, NotifyIcon notifyIcon, Func<string> appVersion,
            Action<string> uiLog, Action refreshUi)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _transport = transport ?? throw new ArgumentNullException(nameof(transport));
            _repository = repository ?? throw new ArgumentNullException(nameof(repository));
            _log = log ?? throw new ArgumentNullException(nameof(log));
            _owner = owner;
            _notifyIcon = notifyIcon;
            _appVersion = appVersion;
            _uiLog = uiLog;
            _refreshUi = refreshUi;
            // Subscribed here and unsubscribed in Dispose.
            if (_notifyIcon != null)
                _notifyIcon.BalloonTipClicked += OnBalloonTipClicked;
        }

        public void Start()
        {
            // Calling Start twice keeps the first timer, and with notifications disabled no timer
            // is created.
            if (_timer != null || !_config.NotificationsEnabled)
                return;
            // The interval is at least one second: 0 or a negative value gives 1 s, and 30 gives
            // 30 s.
            var period = TimeSpan.FromSeconds(Math.Max(1, _config.NotificationsPollingIntervalSeconds));
            // A due time of zero starts the first poll at once; the returned task is discarded,
            // because PollOnceAsync catches its own errors.
            _timer = new System.Threading.Timer(_ => _ = PollOnceAsync(), null, TimeSpan.Zero, period);
        }

        public void Stop()
        {
            // After Stop, Start can create a new timer; a poll that is already running still
            // finishes.
            _timer?.Dispose();
            _timer = null;
        }

        /// <summary>
        /// Один опрос (его же вызывает таймер Start). Ошибки уходят в журнал, наружу не выходят;
        /// опрос, начатый во время предыдущего, пропускается.
        /// </summary>
        private async Task PollOnceAsync()
        {
            // The enabled flag is checked on every tick as well as in Start. Exchange returns the
            // old value, so 1 means another poll is running and this tick is skipped.
            if (!_config.NotificationsEnabled || Interlocked.Exchange(ref _polling, 1) == 1)
                return;
            try
            {
                List<ClientNotification> notices;
                try
                {
                    notices = await _transport.GetPendingAsync(_appVersion?.Invoke()).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // A failed fetch is only a warning and exits through finally, which resets the
                    // flag.
                    _log.Warning($"[Уведомления] не удалось получить уведомления с сервера: {ex.Message}");
                    return;
                }

                // Every notice is stored; only those AddIfNew reports as new remain, so notices
                // the server sends again are not shown again. ToList makes all inserts happen
                // here.
                var added = notices.Where(_repository.AddIfNew).ToList();
                if (added.Count == 0)
                    return;
                _uiLog?.Invoke($"[Уведомления] новых уведомлений: {added.Count}");
                // Non-visual notices are stored and counted but get no balloon.
                foreach (var notice in added.Where(n => n.IsVisual))
                    OnUi(() => ShowBalloon(notice));
                // Called on the timer's thread, not through OnUi.
                _refreshUi?.Invoke();
            }
            catch (Exception ex)
            {
                _log.Error($"[Уведомления] ошибка обработки уведомлений: {ex.Message}", ex, "CNPErr001");
            }
            finally
            {
                // Resetting the flag here lets the next tick poll again after success, an early
                // return or an error.
                Interlocked.Exchange(ref _polling, 0);
            }
        }

        /// <summary>
        /// Забывает уведомление последней подсказки, чтобы щелчок по чужой подсказке его не открыл.
        /// </summary>
        public void ClearNotificationBalloonClickTarget()
        {
            _balloonClickTarget = null;
        }

        /// <summary>
        /// Окно со списком уведомлений (непрочитанные отмечены «●»); все они отмечаются прочитанными.
        /// </summary>
        public void ShowHistory()
        {
            List<ClientNotification> history;
            try
            {
                // The history is read before marking, so unread items still show "●" in this
                // window.
                history = _repository.GetVisualHistory();
                _repository.MarkRead();
            }
            catch (Exception ex)
            {
                _log.Error($"[Уведомления] не удалось прочитать историю: {ex.Message}", ex, "CNPErr002");
                return;
            }
            // Runs only if reading and marking succeeded, so counters can drop to zero.
            _refreshUi?.Invoke();

            using (var form = new Form
            {
                Text = "Уведомления",
                Size = new Size(600, 400),
                StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false,
                MaximizeBox = false,
                ShowInTaskbar = false
            })
            {
                form.Controls.Add(new TextBox
                {
                    Multiline = true,
                    ReadOnly = true,
                    ScrollBars = ScrollBars.Vertical,
                    Dock = DockStyle.Fill,
                    Text = history.Count == 0
                        ? "Уведомлений нет"
                        : string.Join("\r\n\r\n", history.Select(n =>
                            $"{(n.IsRead ? "" : "● ")}{n.CreatedAt}  {n.Title}\r\n{n.Message}"))
                });
                // Shown modally over the owner, which may be null.
                form.ShowDialog(_owner);
            }
        }

        private void ShowBalloon(ClientNotification notice)
        {
            if (_notifyIcon == null)
                return;
            // Set before showing, so a click on this balloon finds its notification.
            _balloonClickTarget = notice;
            // ShowBalloonTip не принимает пустой текст.
            _notifyIcon.ShowBalloonTip(BalloonTimeoutMs,
                string.IsNullOrEmpty(notice.Title) ? "Уведомление" : notice.Title,
                string.IsNullOrEmpty(notice.Message) ? notice.Title ?? "Уведомление" : notice.Message,
                ToolTipIcon.Info);
        }

        private void OnBalloonTipClicked(object sender, EventArgs e)
        {
            var notice = _balloonClickTarget;
            // Cleared first, so a second click on the same balloon opens nothing.
            _balloonClickTarget = null;
            if (notice == null)
                return;
            try
            {
                _repository.MarkRead(notice.Id);
            }
            catch (Exception ex)
            {
                // If marking fails the error is logged, but the message is still shown.
                _log.Error($"[Уведомления] не удалось отметить уведомление прочитанным: {ex.Message}", ex, "CNPErr003");
            }
            _refreshUi?.Invoke();
            MessageBox.Show(_owner, notice.Message, notice.Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void OnUi(Action action)
        {
            // BeginInvoke queues the action without waiting; with no owner, or when already on the
            // UI thread, it runs at once.
            if (_owner != null && _owner.InvokeRequired)
                _owner.BeginInvoke(action);
            else
                action();
        }

        public void Dispose()
        {
            // The timer is stopped before the event is unhooked, so no further polls start.
            Stop();
            if (_notifyIcon != null)
                _notifyIcon.BalloonTipClicked -= OnBalloonTipClicked;
        }
    }
}
